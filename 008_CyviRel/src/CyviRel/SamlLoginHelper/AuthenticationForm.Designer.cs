namespace CyviRel.SamlLoginHelper
{
    partial class AuthenticationForm
    {
        private void InitializeComponent()
        {
            this.webBrowser = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // webBrowser
            // 
            this.webBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.ScriptErrorsSuppressed = true;
            this.webBrowser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser_DocumentCompleted);
            this.webBrowser.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.webBrowser_Navigating);
            this.webBrowser.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.webBrowser_Navigated);
            this.webBrowser.HandleCreated += new System.EventHandler(this.webBrowser_HandleCreated);
            // 
            // AuthenticationForm
            // 
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Controls.Add(this.webBrowser);
            this.Name = "AuthenticationForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Log in";
            this.Load += new System.EventHandler(this.AuthenticationForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AuthenticationForm_FormClosing);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Attaches webBrowser_NavigateError to the browser's ActiveX instance, which raises it
        /// (DWebBrowserEvents2, dispatch id 271) and exists once the control has a handle.
        /// </summary>
        private void webBrowser_HandleCreated(object sender, System.EventArgs e)
        {
            try
            {
                System.Runtime.InteropServices.ComEventsHelper.Combine(this.webBrowser.ActiveXInstance, new System.Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), 271,
                    new SHDocVw.DWebBrowserEvents2_NavigateErrorEventHandler(this.webBrowser_NavigateError));
            }
            catch (System.NotSupportedException)
            {
                // Mono's browser has no ActiveX instance and raises no navigation errors.
            }
        }
    }
}
