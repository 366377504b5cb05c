using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CyviRel.AuthenticationProviders.Common;
using System.Web;
using Newtonsoft.Json;

namespace CyviRel.AuthenticationProviders.OAuth
{
    /// <summary>
    /// Base class for UI level to handle OAuth authentication
    /// </summary>
    public class AuthenticationFormBase : Form
    {
        /// <summary>
        /// Current used OauthClient
        /// </summary>
        protected OAuthClient OAuthClient;

        /// <summary>
        /// The state parameter.
        /// </summary>
        private string State { get; set; }

        /// <summary>
        /// The nonce parameter for implicit and hybrid flows.
        /// </summary>
        private string Nonce { get; set; }

        /// <summary>
        /// AdditionalParameters got from token request.
        /// </summary>
        private Dictionary<string, string> AdditionalParameters;

        /// <summary>
        /// Public empty constructor.
        /// </summary>
        public AuthenticationFormBase()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="oauthClient"></param>
        protected AuthenticationFormBase(OAuthClient oauthClient)
        {
            // This constructor does not call InitializeComponent; derived forms must build their
            // own controls.
            this.OAuthClient = oauthClient;

            // The results start empty so HandleFormClosing can tell a cancelled sign-in from one
            // that produced a result.
            AccessToken = null;
            RefreshToken = null;
            AuthorizationCode = null;
            CancelledByUser = false;
        }

        /// <summary>
        /// The refresh token, or null if not received.
        /// </summary>
        public string RefreshToken { get; private set; }

        /// <summary>
        /// The access token, or null if not received.
        /// </summary>
        public string AccessToken { get; private set; }

        /// <summary>
        /// Will be true if the user cancelled.
        /// </summary>
        public bool CancelledByUser { get ; set ; }

        /// <summary>
        /// ID token received from authentication.
        /// </summary>
        public string IdToken { get; set; }

        /// <summary>
        /// Authorization code resived from authentication.
        /// </summary>
        public string AuthorizationCode { get; set; }

        /// <summary>
        /// Additional parameters as key value pair (encoded as json).
        /// </summary>
        public string AdditionalQueryParamValues { get; set; }

        /// <summary>
        /// Admin consent grant result.
        /// </summary>
        public bool AdminConsentV2Success { get; set; }

        /// <summary>
        /// Error code that generated in used authentication server.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Handles the navigated event of the browser.
        /// </summary>
        /// <param name="targetUrl">The URL navigated to.</param>
        protected void HandleNavigated(Uri targetUrl)
        {
            Helper.WriteToApplicationLog("OAuth" + "\n" + "\n" + "Completed navigation to \"" + targetUrl.AbsoluteUri + "\".", EventLogEntryType.Information, OAuthClient.FullLogging);
            // Only the host of RedirectURI is compared, not the scheme, port or path. Any
            // navigation to that host counts as the redirect.
            Uri redirectUri = new Uri(OAuthClient.RedirectURI);
            if (targetUrl.Host.Equals(redirectUri.Host, StringComparison.InvariantCultureIgnoreCase))
            {
                bool retry = false;
                try
                {
                    RedirectCompleted(targetUrl);
                }
                catch (LoginRequiredException ex)
                {
                    // && binds tighter than ||, so this reads SilentLogin || (ElectronicSignature
                    // && InitialAuthenticationBeforeElectronicSignature). Any other
                    // LoginRequiredException is swallowed, and the finally block still closes the
                    // form.
                    if (OAuthClient.SilentLogin || OAuthClient.ElectronicSignature && OAuthClient.InitialAuthenticationBeforeElectronicSignature)
                    {
                        // AD FS user had been logged out (or it didn't have M-Files content in whitelist). Try again by forcing
                        // the box to be shown. This way the box (from AD FS's perspective) will always be on top of M-Files' window.
                        OAuthClient.InitialAuthenticationBeforeElectronicSignature = false;
                        Helper.WriteToApplicationLog("OAuth" + "\n" + "\n" + "Error when requesting login to \"" + targetUrl.AbsolutePath + "\":" + "\n" + "\n" + " \"" + ex.Message + "\".", EventLogEntryType.Information, OAuthClient.FullLogging);
                        // LogInAs makes the next request carry PromptLogInAsParameter. This holds
                        // only when ElectronicSignature is false, because the ElectronicSignature
                        // branch is checked first in SendAuthenticationRequest.
                        OAuthClient.LogInAs = true;
                        Helper.WriteToApplicationLog("OAuth" + "\n" + "\n" + "Re-authentication to \"" + targetUrl.AbsolutePath + "\" with prompt " +
                            String.Format("OAuthClient.LogInAs value \"{0}\".", OAuthClient.LogInAs), EventLogEntryType.Information, OAuthClient.FullLogging);
                        // retry keeps the finally block from stopping the browser and closing the
                        // form while the new request runs. Clearing
                        // InitialAuthenticationBeforeElectronicSignature above keeps this path
                        // from repeating without end.
                        retry = true;

                        SendRedirectRequest();
                    }
                }
                catch (Exception ex)
                {
                    if (OAuthClient.ShowErrorsToUser)
                    {
                        MessageBox.Show(ex.Message, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                    else
                    {
                        ErrorMessage = ex.Message;
                    }
                }
                finally
                {
                    if (!retry)
                    {
                        StopBrowser();
                        this.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Handles the navigating event of the browser.
        /// </summary>
        /// <param name="targetUrl">The URL being navigated to.</param>
        /// <param name="stop">Set to true if the navigation should be stopped.</param>
        protected void HandleNavigating(Uri targetUrl, out bool stop)
        {
            // The full URI, including any code or tokens, goes to the application log whenever
            // FullLogging is set.
            Helper.WriteToApplicationLog("OAuth" + "\n" + "\n" + "Navigating to \"" + targetUrl.AbsoluteUri + "\".", EventLogEntryType.Information, OAuthClient.FullLogging);
            Uri redirectUri = new Uri(OAuthClient.RedirectURI);
            stop = false;

            // Navigation to the redirect host is handled here, before the page loads. stop is set
            // so the redirect page itself is never loaded.
            if (targetUrl.Host.Equals(redirectUri.Host, StringComparison.InvariantCultureIgnoreCase))
            {
                bool retry = false;
                try
                {
                    // On the first pass of an electronic signature, the redirect is rejected on
                    // purpose. This forces a second request with a login prompt instead of reusing
                    // an existing session.
                    if (OAuthClient.ElectronicSignature && OAuthClient.InitialAuthenticationBeforeElectronicSignature)
                    {
                        throw new LoginRequiredException();
                    }
                    RedirectCompleted(targetUrl);
                }
                catch (LoginRequiredException ex)
                {
                    if (OAuthClient.SilentLogin || OAuthClient.ElectronicSignature && OAuthClient.InitialAuthenticationBeforeElectronicSignature)
                    {
                        // AD FS user had been logged out (or it didn't have M-Files content in whitelist). Try again by forcing
                        // the box to be shown. This way the box (from AD FS's perspective) will always be on top of M-Files' window.
                        OAuthClient.InitialAuthenticationBeforeElectronicSignature = false;
                        Helper.WriteToApplicationLog("OAuth" + "\n" + "\n" + "Error when requesting login to \"" + targetUrl.AbsoluteUri + "\":" + "\n" + "\n" + " \"" + ex.Message + "\".", EventLogEntryType.Information, OAuthClient.FullLogging);
                        OAuthClient.LogInAs = true;
                        Helper.WriteToApplicationLog("OAuth" + "\n" + "\n" + "Re-authentication to \"" + targetUrl.AbsoluteUri +  "\" with prompt OAuthClient.LogInAs value " + 
                            String.Format("\"{0}\".", OAuthClient.LogInAs), EventLogEntryType.Information, OAuthClient.FullLogging);
                        retry = true;

                        SendRedirectRequest();
                    }
                }
                catch (Exception ex)
                {
                    if (OAuthClient.ShowErrorsToUser)
                    {
                        MessageBox.Show(ex.Message, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                    else
                    {
                        ErrorMessage = ex.Message;
                    }
                }
                finally
                {
                    // stop will cause the browser to stop processing and block any further redirection. 
                    // This process stops if the redirect URL has been recieved and processed or if there have been an unhandled error 
                    // regarding this authentication (additionalResponseParams or exception received)
                    if (!retry)
                    {
                        // stop tells the WebView2 handler to cancel this navigation, so the
                        // redirect target is never requested.
                        stop = true;
                        StopBrowser();
                        this.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates the response from the appropriate authorization server's endpoint after end-user authentication.
        /// </summary>
        /// <param name="finalUri">
        /// The final URI the browser ends up in after the end-user has been authenticated and redirected back to the
        /// authorization server's authorization endpoint.
        /// </param>
        protected void RedirectCompleted(Uri finalUri)
        {
            Helper.WriteToApplicationLog(String.Format("OAuth" + "\n" + "\n" + "Received the following response from the authorization server:" + "\n" + 
                "\n" + "{0}", finalUri.AbsoluteUri), EventLogEntryType.Information, OAuthClient.FullLogging);

            // Was there any errors in the state parameter?
            ValidateStateParameter(finalUri);

            // The state check above runs before either branch, so a missing or mismatched state
            // fails both consent and sign-in.
            if (OAuthClient.AdminConsentV2)
            {
                // Admin consent version 2
                AdminConsentCompleted(finalUri);
            }
            else
            {
                // Authentication completed
                AuthenticationCompleted(finalUri);
            }
        }

        /// <summary>
        /// Handle response in authentication request.
        /// </summary>
        /// <param name="finalUri">Redirect Uri.</param>
        protected void AuthenticationCompleted(Uri finalUri)
        {
            string authorizationCode = "";
            string accessToken = "";
            string refreshToken = "";
            string idToken = "";

            // FlowType is compared by exact, case-sensitive string match, and
            // SendAuthenticationRequest uses the same values.
            if (OAuthClient.FlowType == "AuthorizationCodeFlow")
            {
                // 4.1.2.  Authorization Response https://tools.ietf.org/html/rfc6749#section-4.1.2
                GetAuthorizationCodeFromUri(finalUri, true, false, out authorizationCode);

                // Get wanted additional URL parameter values.
                AdditionalParameters = new Dictionary<string, string>();
                // Only the query is searched here. A parameter in AdditionalResponseParams that is
                // absent still gets a key with an empty value.
                ExtractAdditionalParameteresFromUri(finalUri, OAuthClient.AdditionalResponseParams, true, false, out AdditionalParameters);
                AdditionalQueryParamValues = JsonConvert.SerializeObject(AdditionalParameters, Formatting.Indented);

                // Only request tokens if doing regular logon - the settings client doesn't want tokens.
                if (!OAuthClient.AuthorizationOnly)
                {
                    // Make the request to the authorization server's token endpoint and get the access and/or refresh token and id token (depending on the used flow type).
                    MakeTokenRequest(OAuthClient, authorizationCode, AdditionalParameters, out idToken, out accessToken, out refreshToken);
                }
            }
            else if (OAuthClient.FlowType == "ImplicitFlow")
            {
                // 4.2.2.  Access Token Response https://tools.ietf.org/html/rfc6749#section-4.2.2
                GetTokensFromUri(finalUri, false, true, out idToken, out accessToken);
            }
            else if (OAuthClient.FlowType == "HybridFlow")
            {
                // In the hybrid flow the tokens and the code come from the fragment. The
                // additional parameters are read from the query and the fragment.
                GetTokensFromUri(finalUri, false, true, out idToken, out accessToken);
                GetAuthorizationCodeFromUri(finalUri, false, true, out authorizationCode);

                // Get wanted additional URL parameter values.
                AdditionalParameters = new Dictionary<string, string>();
                ExtractAdditionalParameteresFromUri(finalUri, OAuthClient.AdditionalResponseParams, true, true, out AdditionalParameters);
                AdditionalQueryParamValues = JsonConvert.SerializeObject(AdditionalParameters, Formatting.Indented);

                // Only request tokens if doing regular logon - the settings client doesn't want tokens.
                if (!OAuthClient.AuthorizationOnly)
                {
                    // Make the request to the authorization server's token endpoint and get the access and/or refresh token and id token (depending on the used flow type).
                    MakeTokenRequest(OAuthClient, authorizationCode, AdditionalParameters, out idToken, out accessToken, out refreshToken);
                }
            }
            else
            {
                // Nothing is assigned before this throw, so the four result properties keep their
                // earlier values.
                throw new ApplicationException(String.Format("The authorization flow type \"{0}\" is not supported.", OAuthClient.FlowType));
            }

            // The fields are set only if every step above succeeded. A throw leaves them null,
            // which HandleFormClosing treats as no result.
            AuthorizationCode = authorizationCode;
            IdToken = idToken;
            AccessToken = accessToken;
            RefreshToken = refreshToken;
        }

        /// <summary>
        /// Processes the admin consent (v2) response.
        /// </summary>
        /// <param name="finalUri"></param>
        protected void AdminConsentCompleted(Uri finalUri)
        {
            // Success-> redirect uri contains the scope parameter
            // Failure-> redirect uri:?error=access denied&error_description=Admin consent failed.
            // Negative outcome occurs automatically if admin cancels the consent request.
            if (string.IsNullOrEmpty(ExtractValueFromUri(finalUri, "scope", true, false)))
            {
                // Error was received in admin consent
                ErrorMessage = ExtractValueFromUri(finalUri, "error_description", true, false);
                // error_description is preferred, then error, then a fixed text, so ErrorMessage
                // is never empty on failure.
                if (string.IsNullOrEmpty(ErrorMessage))
                {
                    ErrorMessage = ExtractValueFromUri(finalUri, "error", true, false);
                }
                if (string.IsNullOrEmpty(ErrorMessage))
                {
                    ErrorMessage = "Error in admin consent request";
                }                
            }
            else
            {
                // We have no need for the rest of the received data.
                AdminConsentV2Success = true;
            }
        }

        /// <summary>
        /// Make access/refresh token request
        /// </summary>
        /// <param name="oauthclient">OAuth client to be used.</param>
        /// <param name="authorizationCode">Used authorization code</param>
        /// <param name="additionalParameters">Additional parameter received in redirect.</param>
        /// <param name="idToken">ID token from server</param>
        /// <param name="accessToken">Access token from server.</param>
        /// <param name="refreshToken">Refresh token from server</param>
        private static void MakeTokenRequest(OAuthClient oauthclient, string authorizationCode, Dictionary<string, string> additionalParameters,
            out string idToken, out string accessToken, out string refreshToken)
        {
            string tokenEndpoint;
            string requestParameters;
            string separator;
            Stream requestStream;
            OAuthAccessTokenResponse res;

            // The endpoint is composed only when TokenEndpoint is empty. The composed value is
            // stored back on the client, so later calls skip composing.
            if (!string.IsNullOrEmpty(oauthclient.ComposeTokenEndpointFromQueryParam) && string.IsNullOrEmpty(oauthclient.TokenEndpoint))
            {
                // Build token endpoint from additional parameter.
                // Format Parameter:TokenEndpoint.  e.g. TenantID:https://login.windows.net/{0}/oauth2/token    -where "{0}" of TokenEndpoint will be replaced with value of Parameter "TenantID".
                List<string> tempTokenEndpoint = (oauthclient.ComposeTokenEndpointFromQueryParam.Split(new char[] { ':' }, 2)).ToList();

                // Split never returns null, so only the Count check matters here.
                if (tempTokenEndpoint != null && tempTokenEndpoint.Count == 2)
                {
                    if (additionalParameters.ContainsKey(tempTokenEndpoint[0]))
                    {
                        oauthclient.TokenEndpoint = string.Format(tempTokenEndpoint[1], additionalParameters[tempTokenEndpoint[0]]);
                    }
                }

                Helper.WriteToApplicationLog("Formed following token endpoint: '" + oauthclient.TokenEndpoint + "' from '" +
                    oauthclient.ComposeTokenEndpointFromQueryParam + "' and '" + tempTokenEndpoint[0] + "'", EventLogEntryType.Information, oauthclient.FullLogging);
            }

            if (string.IsNullOrEmpty(oauthclient.TokenEndpoint))
            {
                // This also fires when composing failed above, because the parameter was missing
                // or the format was wrong.
                throw new ApplicationException("The token endpoint has not been specified.");
            }

            tokenEndpoint = oauthclient.TokenEndpoint;

            // Client authentication is done with the parameters in the request body.

            requestParameters = "";
            separator = "&";
            // The body is built as application/x-www-form-urlencoded, so each value is
            // percent-escaped before it is appended.
            requestParameters += string.Format("grant_type={0}", Uri.EscapeDataString(oauthclient.GrantType));
            requestParameters += separator;

            requestParameters += string.Format("code={0}", Uri.EscapeDataString(authorizationCode));
            
            if (!string.IsNullOrEmpty(oauthclient.RedirectURI))
            {
                requestParameters += separator;
                requestParameters += string.Format("redirect_uri={0}", Uri.EscapeDataString(oauthclient.RedirectURI));
            }
            requestParameters += separator;
            if (string.IsNullOrEmpty(oauthclient.SiteRealm))
            {
                requestParameters += string.Format("client_id={0}", Uri.EscapeDataString(oauthclient.ClientID));
            }
            else
            {
                // With a SiteRealm set, client_id becomes "ClientID@SiteRealm"; for example, "app"
                // and "realm" give "app@realm".
                requestParameters += string.Format("client_id={0}", Uri.EscapeDataString(oauthclient.ClientID + "@" + oauthclient.SiteRealm));
            }
            
            if (!string.IsNullOrEmpty(oauthclient.Resource))
            {
                requestParameters += separator;
                requestParameters += string.Format("resource={0}", Uri.EscapeDataString(oauthclient.Resource));
            }
            if (!string.IsNullOrEmpty(oauthclient.ClientSecret))
            {
                requestParameters += separator;
                requestParameters += string.Format("client_secret={0}", Uri.EscapeDataString(oauthclient.ClientSecret));
            }
            if (oauthclient.PkceVerifier != null)
            {
                requestParameters += separator;
                // The verifier is appended without escaping, so it must already use only URL-safe
                // characters.
                requestParameters += string.Format("code_verifier={0}", oauthclient.PkceVerifier);
            }

            // The client secret is never written to the log.
            string loggedParameters = requestParameters;
            if (!string.IsNullOrEmpty(oauthclient.ClientSecret))
            {
                // The secret is masked by replacing its escaped form, matching exactly what was
                // appended to the body.
                loggedParameters = loggedParameters.Replace(string.Format("client_secret={0}", Uri.EscapeDataString(oauthclient.ClientSecret)), "client_secret=***");
            }

            Helper.WriteToApplicationLog(String.Format("OAuth" + "\n" + "\n" + "POST request to \"{0}\":" + "\n" + 
                "\n" + "{1}" + "\n", tokenEndpoint, loggedParameters), EventLogEntryType.Information, oauthclient.FullLogging);
            
            requestStream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(requestParameters));

            res = null;
            // Make the actual request
            OAuthClient.MakeRequest<OAuthAccessTokenResponse>("POST",
                    "application/x-www-form-urlencoded", tokenEndpoint, requestStream, oauthclient.FullLogging,
                    OAuthClient.GetAdditionalHttpHeaders(oauthclient.Configuration), out res);

            // res is read without a null check, so MakeRequest must either set it or throw.
            idToken = res.id_token;
            accessToken = res.access_token;
            refreshToken = res.refresh_token;
        }

        /// <summary>
        /// Extracts the authorization code from the specified URL.
        /// </summary>
        /// <param name="uri">The URI being the source.</param>
        /// <param name="lookInQuery">Search also in query string.</param>
        /// <param name="lookInFragment">Search also in fragment string.</param>
        /// <param name="authorizationCode">The authorization code.</param>
        private static void GetAuthorizationCodeFromUri(Uri uri, bool lookInQuery, bool lookInFragment, out string authorizationCode)
        {
            // A missing code is reported as the server's error, or as the generic message when the
            // server gave none.
            authorizationCode = ExtractValueFromUri(uri, "code", lookInQuery, lookInFragment);
            if (string.IsNullOrEmpty(authorizationCode))
            {
                // This method will always fail
                ProcessErrorResponseFromAuthorizationServer(uri, "No authorization code was found from the authorization server's response.");
            }
        }

        /// <summary>
        /// Extract additional query param values from redirect Uri.
        /// </summary>
        /// <param name="uri">Uri</param>
        /// <param name="requestedParameters">List of wanted additional parameters.</param>
        /// <param name="lookInQuery">Search also in query string.</param>
        /// <param name="lookInFragment">Search also in fragment string.</param>
        /// <param name="additionalParameters">Dictionary with parameters as key value pair.</param>
        private static void ExtractAdditionalParameteresFromUri(Uri uri, List<string> requestedParameters, bool lookInQuery, bool lookInFragment, out Dictionary<string, string> additionalParameters)
        {
            // Get parameters values.
            Dictionary<string, string> tempParameters = new Dictionary<string, string>();
            // A duplicate name in requestedParameters makes Dictionary.Add throw
            // ArgumentException.
            foreach (string queryValueKey in requestedParameters)
            {
                tempParameters.Add(queryValueKey, ExtractValueFromUri(uri, queryValueKey, lookInQuery, lookInFragment));
            }

            additionalParameters = tempParameters;
        }

        /// <summary>
        /// Exctracts the id and acess tokens from the URL returned.
        /// </summary>
        /// <param name="uri">The URI being the source.</param>
        /// <param name="lookInQuery">Search also in query string.</param>
        /// <param name="lookInFragment">Search also in fragment string.</param>
        /// <param name="idToken">The ID token.</param>
        /// <param name="accessToken">The access token.</param>
        private static void GetTokensFromUri(Uri uri, bool lookInQuery, bool lookInFragment, out string idToken, out string accessToken)
        {
            idToken = ExtractValueFromUri(uri, "id_token", lookInQuery, lookInFragment);
            accessToken = ExtractValueFromUri(uri, "access_token", lookInQuery, lookInFragment);

            // Only the ID token is required. An empty access token is accepted and passed on as an
            // empty string.
            if (string.IsNullOrEmpty(idToken))
            {
                // This method will always fail
                ProcessErrorResponseFromAuthorizationServer(uri, "No ID token was found from the authorization server's response.");
            }
        }

        /// <summary>
        /// Extracts a value from the specified URL by using a regular expression.
        /// </summary>
        /// <param name="uri">The URI to extract from.</param>
        /// <param name="keyName">Name of the key, such as "code" for the authorization code.</param>
        /// <param name="lookInQuery">If set to <c>true</c> find keys in the query part of the URL.</param>
        /// <param name="lookInFragment">If set to <c>true</c> find keys in the fragment part of the URL.</param>
        /// <returns>The value of the specified key, or an empty string if the key isn't found.</returns>
        private static string ExtractValueFromUri(Uri uri, string keyName, bool lookInQuery, bool lookInFragment)
        {
            string value = "";
            string searchInput;
            string patternBeforeKeyName;
            string patternAfterKeyName;
            if (lookInQuery && lookInFragment)
            {
                // When both parts are searched, the query and fragment are joined. For
                // "?a=1#code=x", the input becomes "?a=1#code=x".
                searchInput = uri.Query + uri.Fragment;
                patternBeforeKeyName = @"[\?\#\&]";
                patternAfterKeyName = "([^\\&\\#]+)";
            }
            else if (lookInQuery)
            {
                searchInput = uri.Query;
                patternBeforeKeyName = @"[\?\&]";
                patternAfterKeyName = "([^\\&\\#]+)";
            }
            else if (lookInFragment)
            {
                searchInput = uri.Fragment;
                patternBeforeKeyName = @"[\#\&]";
                // In the fragment, '#' cannot end a value, so only '&' does.
                patternAfterKeyName = "([^\\&]+)";
            }
            else
            {
                throw new ArgumentException("You must specify either lookInQuery or lookInFragment.");
            }

            // The key is escaped, so a key containing regex metacharacters is matched literally.
            // Matching ignores case, so "Code=" also matches "code".
            string pattern = patternBeforeKeyName + Regex.Escape(keyName) + Regex.Escape("=") + patternAfterKeyName;
            // Only the first match counts. A repeated key keeps its first value.
            Match match = Regex.Match(searchInput, pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            if (match.Success)
            {
                // UrlDecode also turns '+' into a space.
                value = HttpUtility.UrlDecode(match.Groups[1].Value);
            }

            return value;
        }

        /// <summary>
        /// Validates the state parameter in the response from the authorization server.
        /// </summary>
        /// <param name="uri">The response URI.</param>
        private void ValidateStateParameter(Uri uri)
        {
            // State is looked for in both the query and the fragment, so it is found whatever the
            // flow.
            string state = ExtractValueFromUri(uri, "state", true, true);
            if (!string.IsNullOrEmpty(state))
            {
                // This is an ordinal, case-sensitive comparison with the value generated in the
                // last request. Before any request, this.State is null and every response fails.
                if (!state.Equals(this.State))
                {
                    throw new UnauthorizedAccessException(@"The state parameter in the response from the authorization server is not valid.");
                }
            }
            else
            {
                throw new UnauthorizedAccessException(@"The required state parameter is missing in the authorization server's response.");
            }
        }

        /// <summary>
        /// Processes an authorization fail or error response from the authorization server
        /// by throwing an exception which is supposed to be handled by the calling method.
        /// </summary>
        /// <param name="uri">The response URI.</param>
        /// <param name="genericErrorMessage">A generic error message to be shown if the response doesn't contain a more specific error message.</param>
        private static void ProcessErrorResponseFromAuthorizationServer(Uri uri, string genericErrorMessage)
        {
            string error = ExtractValueFromUri(uri, "error", true, true);
            string errorDescription = ExtractValueFromUri(uri, "error_description", true, true);

            if (!string.IsNullOrEmpty(error) || !string.IsNullOrEmpty(errorDescription))
            {
                // If only error_description is present, error is an empty string, so Equals is
                // still safe to call.
                if (error.Equals("login_required", StringComparison.InvariantCultureIgnoreCase))
                {
                    // LoginRequiredException is caught by the navigation handlers to retry with a
                    // login prompt.
                    throw new LoginRequiredException(errorDescription);
                }

                throw new UnauthorizedAccessException(String.Format("The authorization server returned an error:" + "\n" + 
                    "\n" + "{0}" + "\n" + "\n" + "{1}", error, errorDescription));
            }
            else
            {
                throw new UnauthorizedAccessException(genericErrorMessage);
            }
        }

        /// <summary>
        /// Make the authentication or admin consent request with User provided logon credentials.
        /// </summary>
        protected void SendRedirectRequest()
        {
            // The same flags choose the request here as in RedirectCompleted, so the response is
            // parsed the way the request was sent.
            if (OAuthClient.AdminConsentV2)
            {
                SendAdminConsentRequest();
            }
            else
            {
                SendAuthenticationRequest();
            }

        }

        /// <summary>
        /// Send authentication request to used authentication server.
        /// </summary>
        protected void SendAuthenticationRequest()
        {
            bool useNonceParameter = false;
            bool usePkce = false;

            string authorizationEndpoint = OAuthClient.AuthorizationEndpoint;
            string parameterDelimiter = "?";

            // If the endpoint already has a query, the new parameters are appended with '&'
            // instead of opening a second '?'.
            if (authorizationEndpoint.Contains("?"))
            {
                parameterDelimiter = "&";
            }

            string responseType = "unknown";

            if (OAuthClient.FlowType == "AuthorizationCodeFlow")
            {
                responseType = "code";
                useNonceParameter = false;

                if (OAuthClient.UsePkceWithAuthorizationCode)
                {
                    usePkce = true;
                }
            }
            else if (OAuthClient.FlowType == "ImplicitFlow")
            {
                responseType = "id_token token";
                useNonceParameter = true;
            }
            else if (OAuthClient.FlowType == "HybridFlow")
            {
                responseType = "code id_token token";
                useNonceParameter = true;
            }
            else
            {
                throw new ApplicationException(string.Format("The authorization flow type \"{0}\" is not supported.", OAuthClient.FlowType));
            }
            // An override replaces response_type in the request only. The response is still parsed
            // by FlowType.
            if (!string.IsNullOrEmpty(OAuthClient.ResponseTypeOverride))
            {
                responseType = OAuthClient.ResponseTypeOverride;
            }

            // Create the request URL

            authorizationEndpoint += parameterDelimiter;
            authorizationEndpoint += string.Format("response_type={0}", Uri.EscapeDataString(responseType));
            parameterDelimiter = "&";
            authorizationEndpoint += parameterDelimiter;
            authorizationEndpoint += string.Format("client_id={0}", Uri.EscapeDataString(OAuthClient.ClientID));

            if (!string.IsNullOrEmpty(OAuthClient.RedirectURI))
            {
                authorizationEndpoint += parameterDelimiter;
                authorizationEndpoint += string.Format("redirect_uri={0}", Uri.EscapeDataString(OAuthClient.RedirectURI));                
            }

            if (!string.IsNullOrEmpty(OAuthClient.Scope))
            {
                authorizationEndpoint += parameterDelimiter;
                authorizationEndpoint += string.Format("scope={0}", Uri.EscapeDataString(OAuthClient.Scope));
            }

            if (!string.IsNullOrEmpty(OAuthClient.Resource))
            {
                authorizationEndpoint += parameterDelimiter;
                authorizationEndpoint += string.Format("resource={0}", Uri.EscapeDataString(OAuthClient.Resource));
            }
            
            authorizationEndpoint += parameterDelimiter;

            // A new state is made for every request, including retries. A response to an earlier
            // request then fails validation.
            State = OAuthHelper.CalculateStateParameter();
            authorizationEndpoint += string.Format("state={0}", Uri.EscapeDataString(State));

            if (useNonceParameter)
            {
                authorizationEndpoint += parameterDelimiter;
                // The nonce is stored but never compared in the code shown.
                Nonce = OAuthHelper.CalculateStateParameter();
                authorizationEndpoint += string.Format("nonce={0}", Uri.EscapeDataString(Nonce));
            }

            if (!string.IsNullOrEmpty(OAuthClient.ClearCookiesFromFollowingDomains) && 
                OAuthClient.ElectronicSignature)
            {
                // Cookies are cleared before navigation, so an electronic signature cannot reuse
                // an existing session for these domains.
                Helper.ClearCookiesUnderGivenDomain(OAuthClient.ClearCookiesFromFollowingDomains);
            }

            if (!string.IsNullOrEmpty(OAuthClient.DomainHint))
            {
                authorizationEndpoint += parameterDelimiter;
                authorizationEndpoint += string.Format("domain_hint={0}", Uri.EscapeDataString(OAuthClient.DomainHint));
            }

            if (usePkce)
            {
                string codeChallenge;
                string codeChallengeMethod;
                string verifier;
                OAuthHelper.CalculatePkce(out codeChallenge, out codeChallengeMethod, out verifier);

                authorizationEndpoint += parameterDelimiter;
                authorizationEndpoint += string.Format("code_challenge={0}", codeChallenge);
                authorizationEndpoint += parameterDelimiter;
                authorizationEndpoint += string.Format("code_challenge_method={0}", codeChallengeMethod);

                // The verifier is stored on the client so MakeTokenRequest can send it with the
                // code later.
                this.OAuthClient.PkceVerifier = verifier;
            }

            // Add additional authorization code request URL query parameters (if any)
            if (!string.IsNullOrEmpty(OAuthClient.AdditionalAuthorizationParameters))
            {
                authorizationEndpoint += parameterDelimiter;
                // These parameters are appended as given, without escaping, so they must already
                // be URL-encoded.
                authorizationEndpoint += OAuthClient.AdditionalAuthorizationParameters;
            }

            // Set prompt parameter.
            if (OAuthClient.ElectronicSignature)
            {
                authorizationEndpoint += parameterDelimiter;
                authorizationEndpoint += OAuthClient.PromptLoginParameter;

                // Boolean.Parse throws FormatException on any value other than "true" or "false",
                // after lower-casing.
                bool loginHintSupported = Boolean.Parse(OAuthClient.Configuration.GetValueOrDefault("SupportsLoginHint", "true").ToLowerInvariant());
                // login_hint parameter is useful with wstfed/samlp end-points
                String loginHint = OAuthClient.Configuration.GetValueOrDefault("M-Files::LoginHint", "");

                if (string.IsNullOrEmpty(loginHint))
                {
                    // can be supplied by the application, by default the username has not been filled
                    string domain = OAuthClient.CallerSuppliedCredentials.GetValueOrDefault("Domain", "");
                    string username = OAuthClient.CallerSuppliedCredentials.GetValueOrDefault("UserName", "");
                    if (!string.IsNullOrEmpty(username))
                    {
                        loginHint = username;
                        if (!string.IsNullOrEmpty(domain))
                        {
                            // For example, UserName "jdoe" and Domain "corp" give the hint
                            // "jdoe@corp".
                            loginHint += '@' + domain;
                        }
                    }
                }

                if (loginHintSupported && !string.IsNullOrEmpty(loginHint))
                {
                    authorizationEndpoint += parameterDelimiter;
                    authorizationEndpoint += string.Format("login_hint={0}", Uri.EscapeDataString(loginHint));
                }
            }
            else if (OAuthClient.AdminConsent)
            {
                authorizationEndpoint += parameterDelimiter;
                authorizationEndpoint += OAuthClient.PromptAdminConsentParameter;
            }
            else if (OAuthClient.LogInAs)
            {
                authorizationEndpoint += parameterDelimiter;
                authorizationEndpoint += OAuthClient.PromptLogInAsParameter;
            }
            else if (OAuthClient.SilentLogin)
            {
                authorizationEndpoint += parameterDelimiter;
                authorizationEndpoint += OAuthClient.PromptNoneParameter;
            }
            else if (OAuthClient.SupportsCurrentWindowsUserAuthentication)
            {
                // By default use current Windows user authentication.

                if (OAuthClient.CurrentWindowsUser)
                {
                    authorizationEndpoint += parameterDelimiter;
                    authorizationEndpoint += OAuthClient.PromptNoneParameter;
                }
                else
                {
                    authorizationEndpoint += parameterDelimiter;
                    authorizationEndpoint += OAuthClient.PromptLogInAsParameter;
                }
            }

            Helper.WriteToApplicationLog(String.Format("OAuth" + "\n" + "\n" + 
                "Authentication request URI:" + "\n" + "\n" + 
                "{0}", authorizationEndpoint), EventLogEntryType.Information, OAuthClient.FullLogging);

            NavigateBrowserTo(authorizationEndpoint);
        }

        /// <summary>
        /// Sends request to consent admin.
        /// </summary>
        protected void SendAdminConsentRequest()
        {
            string authorizationEndpoint = OAuthClient.AdminConsentV2Endpoint;
            string parameterDelimiter = "?";

            if (authorizationEndpoint.Contains("?"))
            {
                parameterDelimiter = "&";
            }

            authorizationEndpoint += parameterDelimiter;
            authorizationEndpoint += string.Format("client_id={0}", Uri.EscapeDataString(OAuthClient.ClientID));

            // From here on every parameter uses '&', whichever delimiter came first.
            parameterDelimiter = "&";
            authorizationEndpoint += parameterDelimiter;
            authorizationEndpoint += string.Format("redirect_uri={0}", Uri.EscapeDataString(OAuthClient.RedirectURI));

            authorizationEndpoint += parameterDelimiter;
            authorizationEndpoint += string.Format("scope={0}", Uri.EscapeDataString(OAuthClient.Scope));

            authorizationEndpoint += parameterDelimiter;

            State = OAuthHelper.CalculateStateParameter();
            authorizationEndpoint += string.Format("state={0}", Uri.EscapeDataString(State));

            Helper.WriteToApplicationLog(String.Format("OAuth" + "\n" + "\n" + 
                "Admin Consent request URI:" + "\n" + "\n" + 
                "{0}", authorizationEndpoint), EventLogEntryType.Information, OAuthClient.FullLogging);

            NavigateBrowserTo(authorizationEndpoint);
        }

        /// <summary>
        /// These are empty here, so the base form does nothing unless a derived form overrides
        /// them.
        /// </summary>
        protected virtual void NavigateBrowserTo(string url) { }

        protected virtual void StopBrowser() { }

        /// <summary>
        /// Handles the FormClosing event of the AuthenticationForm control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="FormClosingEventArgs"/> instance containing the event data.</param>
        protected void HandleFormClosing(Object sender, FormClosingEventArgs e)
        {
            try
            {
                // Cancellation is assumed only when there is no error and no result of any kind.
                // For example, a window closed after a stored error message is not counted as
                // cancelled.
                if (string.IsNullOrEmpty(ErrorMessage))
                {
                    if (string.IsNullOrEmpty(AccessToken) && 
                        string.IsNullOrEmpty(RefreshToken) && 
                        string.IsNullOrEmpty(IdToken) && 
                        string.IsNullOrEmpty(AuthorizationCode) &&
                        !AdminConsentV2Success)
                    {
                        CancelledByUser = true;
                    }
                }
            }
            catch (Exception ex)
            {
                string errMsg = "OAuth" + "\n" + "\n" + "AuthenticationForm_FormClosing failed:" + "\n" + "\n" + ex;
                Helper.WriteToApplicationLog(errMsg, EventLogEntryType.Warning, OAuthClient.FullLogging);
                
                if (OAuthClient.ShowErrorsToUser)
                {
                    MessageBox.Show(errMsg, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                
				// The exception is rethrown after logging, so it still reaches the FormClosing
				// caller.
				throw;
            }
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // AuthenticationForm
            // 
            this.ClientSize = new System.Drawing.Size(288, 269);
            this.Name = "AuthenticationFormBase";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
