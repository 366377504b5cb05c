using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CyviRel.AuthenticationProviders.Common
{
	/// <summary>
	/// Calls provider logout API from a background thread. Browser handles the SLO request/response.
	/// </summary>
	class LogoutAPI
	{
		public bool EnableLogging { get; set; }
		public string LogoutURL { get; set; }

		private Form BrowserHost { get; set; }

		/// <summary>
		/// Handle logout in a new sta-thread
		/// </summary>
		/// <param name="enableLogging">True to write additional logs into the windows application log</param>
		/// <param name="logoutURL">URI to the logout service</param>
		public void LogOutUser(bool enableLogging, string logoutURL)
		{
			EnableLogging = enableLogging;
			LogoutURL = logoutURL;

			Helper.WriteToApplicationLog(string.Format("Logout request URI:\n\n{0}", logoutURL), System.Diagnostics.EventLogEntryType.Information, this.EnableLogging);

			// Start a SAML logout thread
			Thread thread = new Thread(new ThreadStart(LogOutThread));
			// WebView2 and the WinForms message loop need an STA thread.
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();

			// Browser might hang for some reason, so wait max 20 seconds
			if(!thread.Join(20000))
			{
				Helper.WriteToApplicationLog("The authentication provider logout thread appears to be jammed, aborting it.", System.Diagnostics.EventLogEntryType.Error, this.EnableLogging);
				// Thread.Abort interrupts the hung browser thread. The caller is blocked for at
				// most 20 seconds.
				thread.Abort();
			}
		}

		/// <summary>
		/// Runs the message loop on this thread; exceptions thrown by the browser setup are not
		/// observed by LogOutUser, which only waits on the thread.
		/// </summary>
		private void LogOutThread()
		{
			// create host that will never be shown (that's ok), but you need something for browser to attach to
			BrowserHost = new Form();
			// The browser setup starts once the loop is pumping, so its awaits resume on this STA thread.
			BrowserHost.Load += async (sender, e) => await LogOutThreadWebView2();

			// Initiates message loop (required for Navigate events to fire) as Navigating and Navigated events do fire in non-visible controls, unlike in Initialize() event.
			Application.Run(BrowserHost);
		}

		private async Task LogOutThreadWebView2()
		{
			// Create a web browser control that we will use to handle the logout
			WebView2 webBrowserForSLO = new WebView2();
			webBrowserForSLO.Name = "webBrowserForSLO";
			webBrowserForSLO.TabIndex = 0;

			var webView2Environment = await Helper.CreateWebView2EnvironmentAsync();
			webBrowserForSLO.CoreWebView2InitializationCompleted += webView2_InitializationComplete;
			// Not awaited. The initialization callback runs on the message loop started by
			// Application.Run in LogOutThread.
			webBrowserForSLO.EnsureCoreWebView2Async(webView2Environment);

			// The control must be parented to a form, even one that is never shown, so the message
			// loop can drive it.
			BrowserHost.Controls.Add(webBrowserForSLO);
		}

		private void webView2_InitializationComplete(object sender, CoreWebView2InitializationCompletedEventArgs e)
		{
			if(e.IsSuccess)
			{
				WebView2 webView2 = (WebView2)sender;
				webView2.NavigationCompleted += webViewForSlo_Navigated;
				// Navigation and close both happen on the browser thread. Closing BrowserHost ends
				// Application.Run, which lets the thread finish and the Join return.
				webView2.CoreWebView2.Navigate(LogoutURL);
			} else
			{
				Helper.WriteToApplicationLog(e.InitializationException.StackTrace, System.Diagnostics.EventLogEntryType.Error, this.EnableLogging);
				BrowserHost.Close();
			}
		}

		private void webViewForSlo_Navigated(object sender, CoreWebView2NavigationCompletedEventArgs e)
		{
			// Navigation completed, and this was the last step in our scenario, so close the thread
			if(!e.IsSuccess)
			{
				WebView2 webView2 = (WebView2)sender;
				Helper.WriteToApplicationLog(string.Format("Navigating to the logout endpoint '{0}' failed with status code {1} in the authentication provider logout thread.", webView2.Source.AbsoluteUri, e.WebErrorStatus.ToString()), System.Diagnostics.EventLogEntryType.Error, this.EnableLogging);
			}

			// The host is closed whether or not navigation succeeded, so the thread always exits
			// after the first navigation completes.
			BrowserHost.Close();
		}

		private void webBrowserForSlo_Navigated(object sender, WebBrowserNavigatedEventArgs e)
		{
			// Navigation completed, and this was the last step in our scenario, so close the thread
			BrowserHost.Close();
		}

		private void webBrowserForSlo_NavigateError(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel)
		{
			int statusCode = (int)StatusCode;
			Helper.WriteToApplicationLog(string.Format("Navigating to the logout endpoint '{0}' failed with status code {1} in the authentication provider logout thread.", URL, statusCode), System.Diagnostics.EventLogEntryType.Error, this.EnableLogging);
			BrowserHost.Close();
		}
	}
}
