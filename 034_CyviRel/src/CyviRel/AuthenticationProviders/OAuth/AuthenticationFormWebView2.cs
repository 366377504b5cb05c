using Microsoft.Web.WebView2.Core;
using System;
using System.ComponentModel;
using System.Windows.Forms;
using CyviRel.AuthenticationProviders.Common;

namespace CyviRel.AuthenticationProviders.OAuth
{
    /// <summary>
    /// Authentication form with WebView2 browser.
    /// </summary>
    public class AuthenticationFormWebView2 : AuthenticationFormBase
    {
        /// <summary>
        /// Public constructor.
        /// </summary>
        /// <param name="oauthClient">OAuthClient</param>
        public AuthenticationFormWebView2(OAuthClient oauthClient) : base(oauthClient)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialize browser and settings.
        /// </summary>
        /// <returns></returns>
        public async System.Threading.Tasks.Task InitializeComponentAsync()
        {
            CoreWebView2Environment environment = await Helper.CreateWebView2EnvironmentAsync();
            webView2.CoreWebView2InitializationCompleted += webView2_InitializationComplete;
            // This call is not awaited. Its failure shows up in InitializationCompleted with
            // IsSuccess set to false.
            webView2.EnsureCoreWebView2Async(environment);
        }
        protected override void NavigateBrowserTo(string url)
        {
            // CoreWebView2 is null until initialization completes, so any navigation before then
            // is dropped without notice.
            if (webView2.CoreWebView2 != null)
            {
                webView2.CoreWebView2.Navigate(url);
            }
        }

        protected override void StopBrowser()
        {
            webView2.Stop();
        }

        /// <summary>
        /// Handles the InitializationComplete event of the webView2 control.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">CoreWebView2InitializationCompletedEventArgs.</param>
        private void webView2_InitializationComplete(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                // Check whether new instance of WebView2 is initialized and did we get any error
                if (!e.IsSuccess)
                {
                    // Throwing here sends initialization failures into the same error reporting
                    // and close path below.
                    throw e.InitializationException;
                }

                // if all OK set eventhandlers for NavigationStarting and NavigationCompleted
                webView2.NavigationStarting += new EventHandler<CoreWebView2NavigationStartingEventArgs>(webView2_Navigating);
                // The handlers are attached before the first request, so the redirect of that
                // request is always seen.
                webView2.NavigationCompleted += new EventHandler<CoreWebView2NavigationCompletedEventArgs>(webView2_Navigated);

                // make the authentication request with generated parameters.
                SendRedirectRequest();
            }
            catch (Exception ex)
            {
                // -> in case of errors show message, stop browser and close UI
                if (OAuthClient.ShowErrorsToUser)
                {
                    MessageBox.Show(ex.Message, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                else
                {
                    ErrorMessage = ex.Message;
                }

                webView2.Stop();
                Close();
            }
        }

        /// <summary>
        /// Handles the Navigated event of the webView2 control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="CoreWebView2NavigationCompletedEventArgs"/> instance containing the event data.</param>
        private void webView2_Navigated(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The completed URL is read from Source rather than the event args.
            Uri url = new Uri(webView2.CoreWebView2.Source);
            HandleNavigated(url);
        }

        /// <summary>
        /// Handles the Navigating event of the webView2 control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="CoreWebView2NavigationStartingEventArgs"/> instance containing the event data.</param>
        private void webView2_Navigating(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri url = new Uri(e.Uri);
            bool stop = false;
            HandleNavigating(url, out stop);

            if (stop)
            {
                // Cancelling stops the navigation before the redirect target is requested.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Handles the FormClosing event of the AuthenticationForm control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="FormClosingEventArgs"/> instance containing the event data.</param>
        private void AuthenticationForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            HandleFormClosing(sender, e);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// The embedded browser.
        /// </summary>
        private Microsoft.Web.WebView2.WinForms.WebView2 webView2;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if Managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the designer's components are disposed here. The base class has its own dispose
            // handling.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.webView2 = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(this.webView2)).BeginInit();
            this.SuspendLayout();
            // 
            // webView2
            // 
            this.webView2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.webView2.CreationProperties = null;
            this.webView2.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webView2.Location = new System.Drawing.Point(-1, 0);
            this.webView2.Name = "webView2";
            this.webView2.Size = new System.Drawing.Size(925, 655);
            this.webView2.TabIndex = 0;
            this.webView2.ZoomFactor = 1D;
            // 
            // AuthenticationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(924, 653);
            this.Controls.Add(this.webView2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AuthenticationFormWebView2";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "M-Files";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AuthenticationForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.webView2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
