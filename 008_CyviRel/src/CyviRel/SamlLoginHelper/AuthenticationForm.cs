using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using ComponentSpace.SAML2;
using ComponentSpace.SAML2.Protocols;
using ComponentSpace.SAML2.Assertions;
using CyviRel.AuthenticationProviders;
using CyviRel.AuthenticationProviders.Common;
using Microsoft.Win32;

namespace CyviRel.SamlLoginHelper
{
    public partial class AuthenticationForm : Form
    {
        // User-defined parameters
        public bool FullLogging { get; protected set; }
        public bool AuthenticateForElectronicSignature { get; protected set; }
        public string AssertionConsumerServiceUrl { get; set; }
        public string Base64EncodedSamlResponse { get; set; }
        public bool CancelledByUser { get; set; }
        public IStringDictionary Configuration { get; set; }
        public string ConfigurationErrorText { get; set; }
        public IntPtr ParentHWND { get; set; }  // The window handle of the main window of the calling application. It can be assigned with 'new IntPtr(lngParentHWND)'.

        // Flags
        private bool AuthnRequestSent;
        private bool SPInitiatedSSO;
        private bool LoggedOutByError { get; set; }
        private int ReloginAttemptCount { get; set; }
        private String IdPInitiatedSloUrl { get; set; }

        // Components
        private System.ComponentModel.IContainer components;
        private WebBrowser webBrowser;

        /// <summary>
        /// Initializes the authentication form.
        /// </summary>
        public AuthenticationForm(AuthenticationProviders.IStringDictionary configuration)
        {
            InitializeComponent();
            Configuration = configuration;
            // bool.Parse accepts only "true" or "false" after lowering. Any other value, such as
            // "yes" or "1", throws FormatException from the constructor.
            FullLogging = bool.Parse(configuration.GetValueOrDefault("EnableLogging", "false").ToLowerInvariant());
            // This is an exact, case-sensitive match, so "electronicsignature" does not turn on
            // electronic-signature mode.
            AuthenticateForElectronicSignature = Configuration.GetValueOrDefault("AuthenticationPurpose", "").Equals("ElectronicSignature");
            LoggedOutByError = false;
            ReloginAttemptCount = 0;

            // Single logout URL for the identity provider
            IdPInitiatedSloUrl = configuration.GetValueOrDefault("IdPInitiatedSloUrl", "");

            // Get the URL of the assertion consumer service.
            AssertionConsumerServiceUrl = Configuration.GetValueOrDefault("AssertionConsumerServiceUrlForNative", Configuration.GetValueOrDefault("AssertionConsumerServiceUrl", "https://localhost"));
            // The consumer URL is rewritten only in electronic-signature mode, and before any
            // request is built, because both the request and the response detection use it.
            if (AuthenticateForElectronicSignature)
            {
                // -- MFWA may return 401 Unauthorized response without showing the General Authentication tool if the AssertionConsumerServiceUrl is as in MFWA.
                //    This, however, seems to be a result of Vanguard session expiration and "what happens after that" is yet to be determined.
                //    Current workaround is to change the AssertionConsumerServiceUrl so that a new session can be created.
                // -- The ESignService does not accept authentication keys that were generated with the Vault.Read AssertionConsumerServiceUrl.
                string esignConsumerUrl = AssertionConsumerServiceUrl;
                if (esignConsumerUrl.EndsWith("/read", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Vault URL
                    esignConsumerUrl = esignConsumerUrl.Substring(0, esignConsumerUrl.Length - 5) + "/esign";
                }
                AssertionConsumerServiceUrl = esignConsumerUrl;
            }
        }

        /// <summary>
        /// Handles the app load event.
        /// </summary>
        private void AuthenticationForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Bring the form to the front.
                BringToFront();

                // Navigate to the idp-init-login-url
                string encodedIdentityProviderInitiatedSsoUrl = Configuration.GetValueOrDefault("IdPInitiatedSsoUrl", "");
                if (!string.IsNullOrEmpty(encodedIdentityProviderInitiatedSsoUrl) &&
                    (encodedIdentityProviderInitiatedSsoUrl.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) ||
                     encodedIdentityProviderInitiatedSsoUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase)))
                {
                    // A valid IdP-initiated URL takes precedence. SPInitiatedSSO stays false, so
                    // DocumentCompleted never sends an SP-initiated request in this mode.
                    webBrowser.Navigate(new Uri(encodedIdentityProviderInitiatedSsoUrl));
                    return;
                }

                // Send the authentication request to start the SP-initiated single sign-on sequence.
                // If there are no parameters, we're in no configuration state, so no sequence is started.
                if (Configuration.Count > 0)
                {
                    SPInitiatedSSO = true;
                    AuthnRequestSent = false;
                    // Navigating to an empty string loads a blank document. Its DocumentCompleted
                    // event then calls SendSamlAuthnRequest, which needs webBrowser.Document to
                    // exist so the POST form can be written into it.
                    webBrowser.Navigate("");
                }
                else
                {
                    // With an empty configuration no sign-in starts. The form closes without a
                    // response, so FormClosing marks it as cancelled.
                    KillBrowser();
                }
            }
            catch (Exception ex)
            {
                // Unhandled exceptions here cause hanging.
                string errorMessage = "AuthenticationForm_Load failed:\n\n" + ex;
                Helper.WriteToApplicationLog(errorMessage, System.Diagnostics.EventLogEntryType.Warning, FullLogging);
                MessageBox.Show(errorMessage, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                KillBrowser();
                // The form is closed and the error is logged and shown before rethrowing, so the
                // caller still sees the exception.
                throw;
            }
        }

        /// <summary>
        /// Handles the browser's document completed event.
        /// </summary>
        private void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            var document = webBrowser.Document;
            try
            {
                // Send the authentication request even if the browser says that it's completed.
                // (This happens in .NET 4.)
                if (SPInitiatedSSO && !AuthnRequestSent)
                {
                    // This runs on each completed document until AuthnRequestSent becomes true,
                    // which happens only at the end of a successful send.
                    SendSamlAuthnRequest();
                    if (webBrowser.IsDisposed)
                    {
                        return;
                    }
                }

                // When the request has been received, set the response to the form.
                SetSAMLResponseAndCloseTheForm(e.Url.AbsoluteUri);
            }
            catch (Exception ex)
            {
                // Unhandled exceptions here cause hanging.
                string errorMessage = "Failed to process webBrowser_DocumentCompleted:\n\n" + ex;
                Helper.WriteToApplicationLog(errorMessage, System.Diagnostics.EventLogEntryType.Warning, FullLogging);
                MessageBox.Show(errorMessage, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                KillBrowser();
                throw;
            }
        }

        /// <summary>
        /// Handles the browser's navigating event.
        /// </summary>
        private void webBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            try
            {
                // If the navigation is to an assertion consumer service URL,
                // we've received the SAML response already.
                if (!String.IsNullOrEmpty(Base64EncodedSamlResponse) || !String.IsNullOrEmpty(ConfigurationErrorText))
                {
                    // Once a response or a configuration error has been recorded, any further
                    // navigation closes the form.
                    KillBrowser();
                }
                else
                {
                    // The capture is also attempted when navigation starts, using the document
                    // that is loaded at that moment.
                    SetSAMLResponseAndCloseTheForm(e.Url.AbsoluteUri);
                    if (!String.IsNullOrEmpty(Base64EncodedSamlResponse))
                    {
                        return;
                    }
                }

                // If the navigation is to an assertion consumer service URL, we're not done yet,
                // since we don't have any response available. This should not normally happen.
                // It can be, however, when the user has logged in to the Identity Provider in the wrong way.
                // In any case, cancel the navigation and show an error message, if needed.
                // (Remember to specify HTTP/HTTPS correctly in the SAML response configuration.)
                if (e.Url.AbsoluteUri.StartsWith(AssertionConsumerServiceUrl, StringComparison.InvariantCultureIgnoreCase))
                {
                    // This is reached when the consumer URL is opened without a captured response.
                    // The match is a prefix match that ignores case, so the scheme and host must
                    // match the configured URL.
                    MessageBox.Show(String.Format("The browser is navigating to \"{0}\", but the SAML response has not been received.", e.Url.ToString()),
                                    "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true;
                    KillBrowser();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Unhandled exceptions here cause hanging.
                string errorMessage = "Failed to process webBrowser_Navigating:\n\n" + ex;
                Helper.WriteToApplicationLog(errorMessage, System.Diagnostics.EventLogEntryType.Warning, FullLogging);
                MessageBox.Show(errorMessage, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                KillBrowser();
                throw;
            }
        }

        /// <summary>
        /// Handles the NavigatedEvent event of the webBrowser control.
        /// </summary>
        private void webBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            try
            {
                // Close the form if done already.
                if (!String.IsNullOrEmpty(Base64EncodedSamlResponse) || !String.IsNullOrEmpty(ConfigurationErrorText))
                {
                    KillBrowser();
                }

                // If the login failed with HTTP error 500, try IdP-initiated logout
                // and repeat SP-initiated SSO sequence.
                if (LoggedOutByError &&
                    !e.Url.AbsoluteUri.StartsWith(IdPInitiatedSloUrl, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The flag is cleared first so the retry's own navigations do not start yet
                    // another retry. The retry waits until the browser has left the SLO URL,
                    // meaning logout has redirected away.
                    LoggedOutByError = false;
                    // Sleep blocks the UI thread for one second before the new request is sent.
                    Thread.Sleep(1000);
                    SendSamlAuthnRequest();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Unhandled exceptions here cause hanging.
                string errorMessage = "Failed to process webBrowser_Navigated:\n\n" + ex;
                Helper.WriteToApplicationLog(errorMessage, System.Diagnostics.EventLogEntryType.Warning, FullLogging);
                MessageBox.Show(errorMessage, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                KillBrowser();
                throw;
            }
        }

        /// <summary>
        /// Handles the web browser's Navigate error event.
        /// </summary>
        private void webBrowser_NavigateError(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel)
        {
            // Without an SLO URL, navigation errors trigger no logout-and-retry.
            if (!string.IsNullOrEmpty(IdPInitiatedSloUrl))
            {
                if (!IdPInitiatedSloUrl.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) &&
                    !IdPInitiatedSloUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The URL is invalid.
                    Helper.WriteToApplicationLog(String.Format("The IdP initiated SLO URL is invalid: '{0}'.", IdPInitiatedSloUrl), System.Diagnostics.EventLogEntryType.Error, FullLogging);
                    // A URL that is not http or https is only logged, and no retry is attempted.
                    return;
                }

                // The retry is capped at three logout-and-retry cycles per form, because
                // ReloginAttemptCount is never reset. After that, errors are left to the browser.
                if (ReloginAttemptCount < 3)
                {
                    Helper.WriteToApplicationLog(
                        String.Format("The login failed with HTTP error code '{0}'. Now navigating to IdP initiated SLO URL {1} to clear the current SSO session.", StatusCode, IdPInitiatedSloUrl),
                                        System.Diagnostics.EventLogEntryType.Information, FullLogging);

                    // Navigate to IdP initiated SLO URL to clear the current SSO session.
                    LoggedOutByError = true;
                    ReloginAttemptCount++;
                    // This is reset so that the request is sent again after the logout completes.
                    AuthnRequestSent = false;
                    // The failing load is stopped before navigating, so it cannot complete over
                    // the logout page.
                    webBrowser.Stop();
                    webBrowser.Navigate(IdPInitiatedSloUrl);
                }
            }
        }

        /// <summary>
        /// Handles the form's closing event.
        /// </summary>
        private void AuthenticationForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Check if the authentication was cancelled by closing the form.
                // Allow this only if no response has been received.
                if (String.IsNullOrEmpty(Base64EncodedSamlResponse))
                {
                    // Any close without a response counts as a cancel. This includes closes made
                    // by KillBrowser after a configuration error or an invalid-URL stop.
                    this.CancelledByUser = true;
                    // An empty response is normalised to null for the caller.
                    Base64EncodedSamlResponse = null;
                }
            }
            catch (Exception ex)
            {
                // Unhandled exceptions here cause hanging.
                string errorMessage = "AuthenticationForm_FormClosing failed:\n\n" + ex;
                Helper.WriteToApplicationLog(errorMessage, System.Diagnostics.EventLogEntryType.Warning, FullLogging);
                MessageBox.Show(errorMessage, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                KillBrowser();
                throw;
            }
        }

        /// <summary>
        /// Kills the browser.
        /// </summary>
        private void KillBrowser()
        {
            // Clear user authentication from the browser's cache, usually from the IWA/Negotiate cache on the registry.
            bool clearCache = bool.Parse(Configuration.GetValueOrDefault("ClearAuthenticationCache", "false").ToLowerInvariant());
            if (clearCache)
            {
                // This needs the current document, so it must run before the browser is disposed
                // below.
                ClearBrowserAuthenticationCache();
            }

            webBrowser.Stop();
            webBrowser.Dispose();
            webBrowser.Invalidate();
            this.Close();
        }

        /// <summary>
        /// Sends the SAML authentication request.
        /// </summary>
        private void SendSamlAuthnRequest()
        {
            // When no binding is configured, the POST binding is used. Validation accepts only
            // POST and Redirect.
            string singleSignOnServiceBinding = Configuration.GetValueOrDefault("SingleSignOnServiceBinding", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST");
            string singleSignOnServiceUrl = Configuration.GetValueOrDefault("SingleSignOnServiceUrl", "");
			// The entity ID falls back to ServiceProviderName and then to an empty string.
			// Validation rejects the empty case before any request is built.
			string serviceProviderEntityId = Configuration.GetValueOrDefault("ServiceProviderEntityID", Configuration.GetValueOrDefault("ServiceProviderName", ""));

            // Validate the configuration.
            if (ValidateSamlConfiguration())
            {
                // Clear cookies of domains defined by '{your domain};{other domain};{and one more;...}' before opening the dialog for electronic signature.
                if(AuthenticateForElectronicSignature)
                {
                    // The cookies are cleared before the request is sent, so no existing session
                    // is reused for a signature.
                    string cookieDomainsToClear = Configuration.GetValueOrDefault("ClearCookiesOfDomainsBeforeElectronicSignature", "");
                    if (!string.IsNullOrEmpty(cookieDomainsToClear))
                    {
                        Helper.ClearCookiesUnderGivenDomain(cookieDomainsToClear);
                    }
                }

                // Creating the authentication request from scratch, since
                // the ComponentSpace.SAML library does not support creating any
                // other authentication request messages as authn requests.
                var authenticationRequest = new AuthnRequest
                                            {
                                                Issuer = new Issuer(serviceProviderEntityId),
                                                Destination = singleSignOnServiceUrl,
                                                ForceAuthn = SamlHelper.GetForceAuthnFlag(Configuration, AuthenticateForElectronicSignature),
                                                RequestedAuthnContext = SamlHelper.GetRequestedAuthnContextFlag(Configuration, AuthenticateForElectronicSignature),
                                                NameIDPolicy = new NameIDPolicy(null, null, true),
                                                AssertionConsumerServiceURL = AssertionConsumerServiceUrl,
                                                ProtocolBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"
                                            };

                // Serialize the authentication request.
                string requestXml = authenticationRequest.ToString();

                // Sign the authentication request if it's required.
                bool signAuthnRequest = bool.Parse(Configuration.GetValueOrDefault("SignAuthnRequest", "false").ToLowerInvariant());
                if (signAuthnRequest)
                {
                    // Retrieve the service provider certificate.
                    var serviceProviderCertificate = Helper.GetCertificate(serviceProviderEntityId,
                                                         Configuration.GetValueOrDefault("ServiceProviderCertificate", null),
                                                         Configuration.GetValueOrDefault("ServiceProviderCertificateFile", null),
                                                         Configuration.GetValueOrDefault("ServiceProviderCertificateSerialNumber", null),
                                                         Configuration.GetValueOrDefault("ServiceProviderCertificateThumbprint", null),
                                                         Configuration.GetValueOrDefault("ServiceProviderCertificateSubject", null));

                    // The certificate needs to contain a private key.
                    if (!serviceProviderCertificate.HasPrivateKey)
                    {
                        // Validation has already checked the private key, but the certificate is
                        // fetched again here, so this guards against a different result from the
                        // second lookup.
                        throw new ApplicationException("The service provider certificate does not contain a private key.");
                    }

                    // Sign the XML document.
                    XmlElement authenticationRequestNode = authenticationRequest.ToXml();
                    // The signature is embedded in the request XML. The unsigned string from
                    // ToString is replaced by the signed element's XML.
                    SAMLMessageSignature.Generate(authenticationRequestNode, serviceProviderCertificate.PrivateKey, serviceProviderCertificate);
                    requestXml = authenticationRequestNode.OuterXml;
                }

                // Send the authentication request.
				// - HTTP-Redirect:
				//   - Source: https://www.samltool.com/generic_sso_req.php and https://www.samltool.com/generic_idp_logout.php
                if (singleSignOnServiceBinding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST")
                {
                    // Send the authentication request using the HTTP Post Binding.
                    var encodedRequestXml = Convert.ToBase64String(Encoding.UTF8.GetBytes(requestXml));
                    // HtmlEncode keeps quotes or ampersands in the URL or in the encoded value
                    // from breaking the attribute markup. RelayState is always sent empty.
                    string authenticationRequestHtml = "<!DOCTYPE html>" +
                        "<html>" +
                        "<head></head>" +
                        "<body>" +
                        "<form name=\"samlAuthnRequestForm\" method=\"POST\" action=\"" + HttpUtility.HtmlEncode(singleSignOnServiceUrl) + "\">" +
                        "<input type=\"hidden\" name=\"SAMLRequest\" value=\"" + HttpUtility.HtmlEncode(encodedRequestXml) + "\">" +
                        "<input type=\"hidden\" name=\"RelayState\" value=\"\">" +
                        "</form>" +
                        "</body>" +
                        "</html>";

                    // Write the html to the WebBrowser control.
                    webBrowser.Document.Write(authenticationRequestHtml);

                    // Submit the form.
                    var authenticationRequestForm = webBrowser.Document.GetElementById("samlAuthnRequestForm");
                    // A missing form means the written HTML did not produce the expected DOM
                    // element.
                    if (authenticationRequestForm == null)
                    {
                        throw new ApplicationException("The form element was not found.");
                    }
                    // Submitting the form posts the request and starts the navigation to the
                    // identity provider.
                    authenticationRequestForm.InvokeMember("submit");
                }
                else if (singleSignOnServiceBinding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect")
                {
                    // Send the authentication request using the HTTP Redirect Binding.
                    string encodedRequestXml = "";
                    string urlRedirect = "";

                    // Encode a request for compression.
                    Byte[] inputBytes = Encoding.UTF8.GetBytes(requestXml);

                    // Compress using the Deflate algorithm.
                    using (var outputStream = new MemoryStream())
                    {
                        // The deflate stream must be disposed before ToArray is called so that its
                        // final block is flushed. That is why the inner using block closes first.
                        // DeflateStream writes raw deflate data without a zlib header.
                        using (var deflateStream = new DeflateStream(outputStream, CompressionMode.Compress))
                        {
                            deflateStream.Write(inputBytes, 0, inputBytes.Length);
                        }

                        encodedRequestXml = Convert.ToBase64String(outputStream.ToArray());
                    }

                    // The request is URL-encoded because Base64 contains '+', '/' and '=', which
                    // would otherwise be altered in the query string.
                    urlRedirect = singleSignOnServiceUrl + "?" + "SAMLRequest=" + HttpUtility.UrlEncode(encodedRequestXml);

                    webBrowser.Navigate(new Uri(urlRedirect));
                }
                else
                {
                    // Validation already rejects other bindings, so this is reached only if the
                    // two checks disagree.
                    throw new NotImplementedException(String.Format("The single sign-on service binding \"{0}\" is not supported.", singleSignOnServiceBinding));
                }

                // This is set only after the request has been dispatched. An exception above
                // leaves it false, so a later DocumentCompleted would try to send again.
                AuthnRequestSent = true;
                return;
            }
            else
            {
                // Write and show the error message.
                Helper.WriteToApplicationLog(ConfigurationErrorText, System.Diagnostics.EventLogEntryType.Warning, FullLogging);
                MessageBox.Show(ConfigurationErrorText, "Invalid SAML Configuration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Closing the form leaves ConfigurationErrorText set for the caller, with no
                // response.
                KillBrowser();
            }

        }

        /// <summary>
        /// Validates the SAML authentication configuration.
        /// </summary>
        private bool ValidateSamlConfiguration()
        {
            // The text is reset on each call, and the messages for every failing setting are then
            // appended together.
            ConfigurationErrorText = "";
            // The SSO URL must use https. The consumer URL below may also use http.
            if (!Configuration.GetValueOrDefault("SingleSignOnServiceUrl", "").StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
            {
                ConfigurationErrorText += "- The single sign-on service URL of the identity provider has not been configured or is invalid. Check the value \"SingleSignOnServiceUrl\" in the client-specific configuration.\n\n";
            }

            var assertionConsumerServiceUrl = AssertionConsumerServiceUrl;
            if (!assertionConsumerServiceUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase) &&
                !assertionConsumerServiceUrl.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
            {
                ConfigurationErrorText += "- The assertion consumer service URL of the service provider has not been configured or is invalid.\n\n";
            }

            
            // This uses the same fallback chain as SendSamlAuthnRequest, so validation and sending
            // agree on the entity ID.
            string serviceProviderEntityId = Configuration.GetValueOrDefault("ServiceProviderEntityID", Configuration.GetValueOrDefault("ServiceProviderName", ""));
            if (String.IsNullOrEmpty(serviceProviderEntityId))
            {
                ConfigurationErrorText += "- The entity ID of the service provider has not been configured or is invalid. Check the value 'ServiceProviderEntityID' in the client-specific configuration.\n\n";
            }

            string singleSignOnServiceBinding = Configuration.GetValueOrDefault("SingleSignOnServiceBinding", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST");
            if (!singleSignOnServiceBinding.Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST") && 
                !singleSignOnServiceBinding.Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect"))
            {
                ConfigurationErrorText += "- The single sign-on service binding of the identity provider has not been configured or is invalid. Check the value \"SingleSignOnServiceBinding\" in the client-specific configuration.\n\n";
            }

            // The authentication request can optionally be signed,
            // thus the service provider certificate is needed.
            var signAuthnRequest = bool.Parse(Configuration.GetValueOrDefault("SignAuthnRequest", "false").ToLowerInvariant());
            if (signAuthnRequest)
            {
                X509Certificate2 serviceProviderCertificate = null;
                try
                {
                    serviceProviderCertificate = Helper.GetCertificate(serviceProviderEntityId,
                                                             Configuration.GetValueOrDefault("ServiceProviderCertificate", null),
                                                             Configuration.GetValueOrDefault("ServiceProviderCertificateFile", null),
                                                             Configuration.GetValueOrDefault("ServiceProviderCertificateSerialNumber", null),
                                                             Configuration.GetValueOrDefault("ServiceProviderCertificateThumbprint", null),
                                                             Configuration.GetValueOrDefault("ServiceProviderCertificateSubject", null));
                }
                catch { }

                if (serviceProviderCertificate == null)
                {
                    ConfigurationErrorText += "- The authentication request is set to be digitally signed, but the service provider certificate is not valid or available.";
                }
                else if (!serviceProviderCertificate.HasPrivateKey)
                {
                    ConfigurationErrorText += "- The authentication request is set to be digitally signed, but the service provider certificate does not contain a private key.";
                }
            }

            // Validate the configuration.
            if (!String.IsNullOrEmpty(ConfigurationErrorText))
            {
                // A non-empty error text is the only failure signal, so each check above must
                // append text when it fails.
                ConfigurationErrorText = "The SAML configuration is not valid. Check the configuration of the following invalid or missing settings:\n\n " + ConfigurationErrorText;
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Sets the SAML response and closes the form.
        /// </summary>
        private void SetSAMLResponseAndCloseTheForm(string requestAbsoluteUri)
        {
            var document = webBrowser.Document;

            // Check if the Assertion Consumer Service URL has been loaded
            // and we're receiving the authentication response. If so, set
            // the authentication response to the form and close the form.
            if (requestAbsoluteUri.StartsWith(AssertionConsumerServiceUrl, StringComparison.InvariantCultureIgnoreCase)
                && document != null
                && document.All["SAMLResponse"] != null)
            {
                // This reads the value attribute of the element named SAMLResponse, which holds
                // the Base64 response that the identity provider posts.
                Base64EncodedSamlResponse = document.All["SAMLResponse"].GetAttribute("value");
                KillBrowser();
            }
        }

        /// <summary>
        /// Clears the browser's authentication cache i.e. negotiate cache under HKCU\...\SAM\...
        /// </summary>
        private void ClearBrowserAuthenticationCache()
        {
            dynamic document = webBrowser.Document;            
            // This is a late-bound call on the document. It fails at run time if no document is
            // loaded.
            document.ExecCommand("ClearAuthenticationCache", false, null);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
