/*
 * Shows an OAuth sign-in page in an embedded WebBrowser2 inside a fixed dialog, and leaves the
 * flow logic to the base class. The base class moves the browser through NavigateBrowserTo and
 * StopBrowser. The Navigating, Navigated and FormClosing events are passed back to its handlers.
 * The sign-in request itself is sent only after an about:blank page has finished loading twice,
 * and initState tracks that sequence.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using CyviRel.Common;
using WebBrowserExtensibility;

namespace CyviRel.AuthenticationProviders.OAuth
{
    public class AuthenticationFormIE : AuthenticationFormBase
    {
        /// <summary>
        /// Starts at NavigatingToFirstAboutBlank, which is enum value 0 and so the field default.
        /// It only moves forward, and once it reaches AuthenticationRequestSent, later about:blank
        /// completions do nothing.
        /// </summary>
        private InitializationStates initState;

        private IContainer components;

        private WebBrowser2 webBrowser;

        private enum InitializationStates
        {
            NavigatingToFirstAboutBlank = 0,
            NavigatingToSecondAboutBlank = 1,
            AuthenticationRequestSent = 2,
        }

        /// <summary>
        /// InitializeComponent creates webBrowser and wires its events, so no base-class navigation
        /// may happen before the constructor finishes.
        /// </summary>
        public AuthenticationFormIE(OAuthClient oauthClient)
            : base(oauthClient)
        {
            InitializeComponent();
        }

        #region Base class call-up methods

        protected override void NavigateBrowserTo(string url)
        {
            this.webBrowser.Navigate(url);
        }

        protected override void StopBrowser()
        {
            this.webBrowser.Stop();
        }

        #endregion Base class call-up methods

        #region Event Handlers

        /// <summary>
        /// Only completions of about:blank matter here. The first one starts a second blank
        /// navigation, and the second one sends the redirect request. Completions of any other page
        /// are ignored.
        /// </summary>
        private void webBrowser_DocumentCompleted(
            object sender,
            WebBrowserDocumentCompletedEventArgs e)
        {
            if(e.Url.AbsoluteUri.Equals("about:blank", StringComparison.InvariantCultureIgnoreCase))
            {
                switch(this.initState)
                {
                    case InitializationStates.NavigatingToFirstAboutBlank:
                        this.initState = InitializationStates.NavigatingToSecondAboutBlank;
                        this.webBrowser.Navigate("about:blank");
                        break;

                    case InitializationStates.NavigatingToSecondAboutBlank:
                        // The state is advanced before the call, so a failing request is not
                        // retried when another blank page completes.
                        this.initState = InitializationStates.AuthenticationRequestSent;

                        try
                        {
                            this.SendRedirectRequest();
                        }
                        catch(Exception ex)
                        {
                            if(this.OAuthClient.ShowErrorsToUser)
                            {
                                MessageBox.Show(
                                    ex.Message,
                                    "Authentication Failed",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                            }
                            else
                            {
                                this.ErrorMessage = ex.Message;
                            }

                            this.webBrowser.Stop();
                            this.Close();
                        }

                        break;
                }
            }
        }

        private void webBrowser_Navigated(
            object sender,
            WebBrowserNavigatedEventArgs e)
        {
            this.HandleNavigated(e.Url);
        }

        private void webBrowser_Navigating(
            object sender,
            WebBrowserNavigatingEventArgs e)
        {
            bool cancel = false;
            this.HandleNavigating(e.Url, out cancel);

            // The base class can only set Cancel to true here; a cancel already set by another
            // handler is never cleared.
            if(cancel)
            {
                e.Cancel = true;
            }
        }

        private void AuthenticationForm_FormClosing(
            object sender,
            FormClosingEventArgs e)
        {
            this.HandleFormClosing(
                sender,
                e);
        }

        #endregion Event Handlers

        protected override void Dispose(bool disposing)
        {
            if(disposing &&
                (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The browser fills the 924x653 client area and is anchored on all sides. Drag-drop, its
        /// context menu and its shortcuts are disabled. The form is centred, has no minimise or
        /// maximise box, and does not appear in the taskbar.
        /// </summary>
        private void InitializeComponent()
        {
            this.webBrowser = new WebBrowser2();
            this.SuspendLayout();

            // webBrowser
            this.webBrowser.AllowWebBrowserDrop = false;
            this.webBrowser.Anchor =
                AnchorStyles.Top |
                AnchorStyles.Bottom |
                AnchorStyles.Left |
                AnchorStyles.Right;
            this.webBrowser.IsWebBrowserContextMenuEnabled = false;
            this.webBrowser.Location = new System.Drawing.Point(0, 0);
            this.webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.Size = new System.Drawing.Size(924, 653);
            this.webBrowser.TabIndex = 0;
            this.webBrowser.WebBrowserShortcutsEnabled = false;
            this.webBrowser.DocumentCompleted +=
                new WebBrowserDocumentCompletedEventHandler(this.webBrowser_DocumentCompleted);
            this.webBrowser.Navigated +=
                new WebBrowserNavigatedEventHandler(this.webBrowser_Navigated);
            this.webBrowser.Navigating +=
                new WebBrowserNavigatingEventHandler(this.webBrowser_Navigating);

            // AuthenticationForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(924, 653);
            this.Controls.Add(this.webBrowser);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AuthenticationFormIE";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "M-Files";
            this.FormClosing +=
                new FormClosingEventHandler(this.AuthenticationForm_FormClosing);
            this.ResumeLayout(false);
        }
    }
}
