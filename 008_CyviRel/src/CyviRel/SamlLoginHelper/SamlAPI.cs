using System;
using System.Threading;
using System.Windows.Forms;
using CyviRel.AuthenticationProviders;

namespace CyviRel.SamlLoginHelper
{
    /// <summary>
    /// Shows the SAML login dialog on its own STA thread, parented to the caller's window, and
    /// hands back the SAML response it captured.
    /// </summary>
    class SamlAPI
    {
        public string AuthenticateUser(IntPtr parentHwnd, IStringDictionary configuration, out bool cancelledByUser)
        {
            string samlResponse = null;
            bool cancelled = false;
            Exception error = null;
            // The dialog gets a thread of its own, marked STA below, because the WebBrowser
            // control requires STA. The caller's thread may not be STA.
            var thread = new Thread(() =>
            {
                try
                {
                    using (var form = new AuthenticationForm(configuration) { ParentHWND = parentHwnd })
                    {
                        NativeWindow owner = null;
                        if (parentHwnd != IntPtr.Zero)
                        {
                            owner = new NativeWindow();
                            // Wrapping the caller's handle makes the dialog modal to that window.
                            // The handle is released in finally so the wrapper never keeps it.
                            owner.AssignHandle(parentHwnd);
                        }
                        try
                        {
                            form.ShowDialog(owner);
                        }
                        finally
                        {
                            owner?.ReleaseHandle();
                        }
                        // Read after the dialog closes but before the form is disposed.
                        samlResponse = form.Base64EncodedSamlResponse;
                        cancelled = form.CancelledByUser;
                    }
                }
                catch (Exception e)
                {
                    // Captured so the exception can be rethrown on the calling thread after Join.
                    error = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks the caller until the dialog closes.
            thread.Join();
            if (error != null)
                throw error;
            cancelledByUser = cancelled;
            return samlResponse;
        }
    }
}
