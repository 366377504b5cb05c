/*
 * Runs a SAML login inside an Internet Explorer WebBrowser control and captures the SAMLResponse
 * that the identity provider posts to the assertion consumer service URL. The base form calls the
 * overrides here to navigate, to prepare an in-place SP-initiated login, to post an authn request
 * and to tear the browser down. The browser event handlers check each URL against the assertion
 * consumer service URL, read the hidden SAMLResponse field and then close the form. After a
 * navigation error they log out through the IdP-initiated SLO URL and send the login request
 * again, up to three times.
 */
using CyviRel.AuthenticationProviders.Common;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Web;
using System.Windows.Forms;
using CyviRel.AuthenticationProviders;

namespace CyviRel.SamlLoginHelper
{
	// This class can be used if Internet Explorer is chosen to be the embedded browser.
	public partial class AuthenticationFormIE : AuthenticationFormBase
	{
		/// <summary>
		/// Only PrepareInPlaceSpInitiatedSSO sets this flag. It tells webBrowser_DocumentCompleted
		/// to send the authn request once a document has loaded.
		/// </summary>
		private bool SPInitiatedSSORequested = false;
		private IContainer components = null;
		private WebBrowser webBrowser;

		public AuthenticationFormIE(IStringDictionary configuration) :
			base(configuration)
		{
			InitializeComponent();
		}

		protected override void NavigateBrowser(string url)
		{
			webBrowser.Navigate(url);
		}

		protected override void KillBrowser()
		{
			// bool.Parse throws a FormatException on any value other than "true" or "false". The
			// browser would then be neither stopped nor closed. The cache is cleared first because
			// clearing it needs the live Document.
			if (bool.Parse(Configuration.GetValueOrDefault("ClearAuthenticationCache", "false").ToLowerInvariant()))
				ClearBrowserAuthenticationCache();

			webBrowser.Stop();
			webBrowser.Dispose();
			webBrowser.Invalidate();

			// Closing the form raises AuthenticationForm_FormClosing, which marks the login as
			// cancelled if no response was captured.
			Close();
		}

		protected override void PrepareInPlaceSpInitiatedSSO()
		{
			SPInitiatedSSORequested = true;
			AuthnRequestSent = false;
			// The empty navigation ends in DocumentCompleted, which sends the authn request
			// because the flag is now true and AuthnRequestSent is false.
			NavigateBrowser("");
		}

		protected override void InjectAndPostSsoAuthRequest(string ssoServiceUrl, string authRequestString)
		{
			// The request is sent as Base64 of its UTF-8 bytes. For example, "<a/>" becomes
			// "PGEvPg==".
			var samlBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(authRequestString));
			// XSS protected tags
			var htmlString = $@"<!DOCTYPE html>
							<html>
								<head></head>
								<body>
									<form name=""samlAuthnRequestForm"" method=""POST"" action=""{HttpUtility.HtmlEncode(ssoServiceUrl)}"">
										<input type=""hidden"" name=""SAMLRequest"" value=""{HttpUtility.HtmlEncode(samlBase64)}"">
										<input type=""hidden"" name=""RelayState"" value="""">
									</form>
								</body>
							</html>";
			webBrowser.Document.Write(htmlString);

			// A missing form throws here, and the DocumentCompleted handler that led to this call
			// catches it.
			var samlAuthnRequestForm = webBrowser.Document.GetElementById("samlAuthnRequestForm");
			if (samlAuthnRequestForm == null)
				throw new ApplicationException("The form element was not found.");

			// Submitting posts the request to the SSO service. The pages that follow come back
			// through the Navigating and DocumentCompleted handlers.
			samlAuthnRequestForm.InvokeMember("submit");
		}

		private void SetSAMLResponseAndCloseTheForm(string requestAbsoluteUri)
		{
			if (requestAbsoluteUri.StartsWith(AssertionConsumerServiceUrl, StringComparison.InvariantCultureIgnoreCase))
			{
				var webBrowserDocument = webBrowser.Document;
				// The All collection is searched for an element called SAMLResponse. Its value
				// attribute becomes the result before the browser is killed.
				if (webBrowserDocument != null && webBrowserDocument.All["SAMLResponse"] != null)
				{
					Base64EncodedSamlResponse = webBrowserDocument.All["SAMLResponse"].GetAttribute("value");
					KillBrowser();
				}
			}
		}

		private void AuthenticationForm_Load(object sender, EventArgs e)
		{
			InitializeAuthentication();
		}

		private void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			try
			{
				// The request is sent only while AuthnRequestSent is false, so later page loads do
				// not post it again.
				if (SPInitiatedSSORequested && !AuthnRequestSent)
					SendSamlAuthnRequest();
				SetSAMLResponseAndCloseTheForm(e.Url.AbsoluteUri);
			}
			catch (Exception exception)
			{
				string error = $"Failed to process webBrowser_DocumentCompleted:\n\n{exception}";
				Helper.WriteToApplicationLog(error, EventLogEntryType.Warning, FullLogging);
				MessageBox.Show(error, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				KillBrowser();
				throw;
			}
		}

		private void webBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
		{
			try
			{
				// Once a response or a configuration error exists, any further navigation tears
				// the browser down.
				if (!String.IsNullOrEmpty(Base64EncodedSamlResponse) || !String.IsNullOrEmpty(ConfigurationErrorText))
				{
					KillBrowser();
				}
				else
				{
					SetSAMLResponseAndCloseTheForm(e.Url.AbsoluteUri);
				}

				// Reaching the ACS URL without a captured response cancels the navigation and
				// closes the form. FormClosing then records it as a cancellation.
				if (String.IsNullOrEmpty(Base64EncodedSamlResponse) && String.IsNullOrEmpty(ConfigurationErrorText) &&
					e.Url.AbsoluteUri.StartsWith(AssertionConsumerServiceUrl, StringComparison.InvariantCultureIgnoreCase))
				{
					MessageBox.Show(
						$"The browser is navigating to \"{e.Url.ToString()}\", but the SAML response has not been received.",
						"Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					e.Cancel = true;
					KillBrowser();
				}
			}
			catch (Exception exception)
			{
				string error = $"Failed to process webBrowser_Navigating:\n\n{exception}";
				Helper.WriteToApplicationLog(error, EventLogEntryType.Warning, FullLogging);
				MessageBox.Show(error, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				KillBrowser();
				throw;
			}
		}

		private void webBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
		{
			try
			{
				if (!String.IsNullOrEmpty(Base64EncodedSamlResponse) || !String.IsNullOrEmpty(ConfigurationErrorText))
					KillBrowser();

				// This is the first navigation that leaves the SLO URL after an error-driven
				// logout. The flag is reset, the UI thread waits one second, and the login is sent
				// again.
				if (LoggedOutByError && !e.Url.AbsoluteUri.StartsWith(IdPInitiatedSloUrl, StringComparison.InvariantCultureIgnoreCase))
				{
					LoggedOutByError = false;
					System.Threading.Thread.Sleep(1000);
					SendSamlAuthnRequest();
				}
			}
			catch (Exception exception)
			{
				string error = $"Failed to process webBrowser_Navigated:\n\n{exception}";
				Helper.WriteToApplicationLog(error, EventLogEntryType.Warning, FullLogging);
				MessageBox.Show(error, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				KillBrowser();
				throw;
			}
		}

		private void webBrowser_NavigateError(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel)
		{
			if (!string.IsNullOrEmpty(IdPInitiatedSloUrl))
			{
				if (!IdPInitiatedSloUrl.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) &&
					!IdPInitiatedSloUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
					Helper.WriteToApplicationLog($"The IdP initiated SLO URL is invalid: '{this.IdPInitiatedSloUrl}'.", EventLogEntryType.Error, FullLogging);
				else if (ReloginAttemptCount < 3)
				{
					// The counter goes 0, 1, 2, which allows three relogin attempts. After that,
					// errors fall through without action.
					Helper.WriteToApplicationLog($"The login failed with HTTP error code '{StatusCode}'. Now navigating to IdP initiated SLO URL {this.IdPInitiatedSloUrl} to clear the current SSO session.", EventLogEntryType.Information, FullLogging);
					LoggedOutByError = true;
					ReloginAttemptCount++;
					AuthnRequestSent = false;
					webBrowser.Stop();
					webBrowser.Navigate(this.IdPInitiatedSloUrl);
				}
			}
		}

		private void AuthenticationForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			try
			{
				// Closing without a response counts as a user cancellation. An empty string is
				// turned into null.
				if (string.IsNullOrEmpty(Base64EncodedSamlResponse))
				{
					CancelledByUser = true;
					Base64EncodedSamlResponse = null;
				}
			}
			catch (Exception exception)
			{
				string error = $"AuthenticationForm_FormClosing failed:\n\n{exception}";
				Helper.WriteToApplicationLog(error, EventLogEntryType.Warning, FullLogging);
				MessageBox.Show(error, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				KillBrowser();
				throw;
			}
		}

		/// <summary>
		/// Clears the WebBrowser's (i.e. Internet Explorer's) authentication token cache programmatically.
		/// This is neccessary for idempotency i.e. we must be able to logout every session.
		/// Since we can't be sure the user has closed their browser in the past session, we don't know for sure the token is not in the client's memory cache.
		/// https://stackoverflow.com/a/3582456/845418
		/// </summary>
		private void ClearBrowserAuthenticationCache()
		{
			((dynamic)this.webBrowser.Document).ExecCommand("ClearAuthenticationCache", false, null);
		}

		protected override void Dispose(bool disposing)
		{
			// components is disposed only on the explicit disposing path and only when it exists.
			if (disposing && components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}
	}
}
