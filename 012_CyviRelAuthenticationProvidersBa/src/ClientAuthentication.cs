/*
 * Asks for a username and password in a modal Windows Forms dialog for basic client-side
 * authentication. Authenticate reads display options from the configuration dictionary and
 * switches the thread's UI culture while the dialog is open. ShowDialog then turns the dialog's
 * result into a credentials dictionary. Client-side authentication is reported as supported, while
 * server-side authentication and logout are reported as unsupported.
 */
using System;
using System.Windows.Forms;

namespace CyviRel.AuthenticationProviders.Basic
{
    internal class ClientAuthentication : IClientAuthentication
    {
        public bool RequiresInteraction => true;

        public IStringDictionary Authenticate(IStringDictionary credentials, IStringDictionary configuration, out bool cancelledByUser)
        {
            // Turn on visual styles.
            Application.EnableVisualStyles();

            // A missing key falls back to its default, but a value that is not "true" or "false"
            // makes bool.Parse throw before any dialog is shown.
            var showInTaskbar = bool.Parse(configuration.GetValueOrDefault("showInTaskbar", "false"));
            // The handle is parsed as a 64-bit integer, and the default "0" gives IntPtr.Zero,
            // which ShowDialog treats as having no owner window.
            var hwndParent = new IntPtr(long.Parse(configuration.GetValueOrDefault("hwndParent", "0")));
            var uiCulture = configuration.GetValueOrDefault("UICulture", "en-US");
            var extensionName = configuration.GetValueOrDefault("extensionName", "extension");

            // Disposing the scope restores the previous UI culture, even when the dialog throws.
            using (new UICultureScope(uiCulture))
            {
                return ShowDialog(extensionName, showInTaskbar, hwndParent, out cancelledByUser);
            }
        }

        public void GetAdminConsent(IStringDictionary credentials, IStringDictionary configuration, out bool cancelledByUser)
        {
            throw new NotImplementedException();
        }

        public bool SupportsServerSideAuthentication(IStringDictionary configuration)
        {
            return false;
        }

        public bool SupportsClientSideAuthentication(IStringDictionary configuration)
        {
            return true;
        }

        public bool SupportsLogout(IStringDictionary configuration)
        {
            return false;
        }

        public void LogOut(IStringDictionary configuration, string idToken)
        {
        }

        private StringDictionary ShowDialog(string extensionName, bool showInTaskbar, IntPtr hwndParent, out bool cancelledByUser)
        {
            AuthenticationForm form = new AuthenticationForm(extensionName);
            form.ShowInTaskbar = showInTaskbar;
            // With a nonzero handle, the native window at that handle owns the dialog. Otherwise
            // ShowDialog picks the default owner.
            DialogResult dialogResult = hwndParent != IntPtr.Zero ? form.ShowDialog(new Win32Window(hwndParent)) : form.ShowDialog();
            StringDictionary credentials = new StringDictionary();
            // Any result other than OK, such as Cancel or closing the window, counts as a
            // cancellation and returns an empty dictionary.
            if (dialogResult == DialogResult.OK)
            {
                credentials.Add("username", form.Username);
                credentials.Add("password", form.Password);
                cancelledByUser = false;
            }
            else
            {
                cancelledByUser = true;
            }
            return credentials;
        }
    }
}
