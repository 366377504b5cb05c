/*
 * Runs client-side OAuth 2.0 and OpenID Connect sign-in, admin consent and logout, all driven by a
 * string dictionary of settings. Authenticate and GetAdminConsent both build their OAuthClient
 * through InitializeOAuthClient, which validates the settings and sets the shared FullLogging
 * property that their catch blocks later use for logging. Authenticate runs the interactive flow
 * against the parent window handle given in the configuration and packs the returned tokens into a
 * result dictionary. LogOut first asks SupportsLogout whether the logout endpoint is usable, then
 * appends an ID token hint and a post-logout redirect to it before handing it to Helper.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Web;
using Newtonsoft.Json;
using CyviRel.AuthenticationProviders.Common;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Security.Authentication;
using System.Net.Security;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Net.NetworkInformation;

namespace CyviRel.AuthenticationProviders.OAuth
{
    /// <summary>
    /// Implementation of the Client Authentication interface level class.
    /// </summary>
    public class ClientAuthentication : IClientAuthentication
    {
        /// <summary>
        /// Get full logging status.
        /// </summary>
        public bool FullLogging { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientAuthentication"/> class.
        /// </summary>
        public ClientAuthentication() 
        {
        }

        /// <summary>
        /// Whether the authenticator requires interaction from the user to obtain the token.
        /// </summary>
        public bool RequiresInteraction => false;

        /// <summary>
        /// Whether the authenticator supports client-side authentication.
        /// </summary>
        public bool SupportsClientSideAuthentication(IStringDictionary configuration)
        {
            // Client-side authentication is reported as supported whatever the configuration
            // holds.
            return true;
        }

        /// <summary>
        /// Whether the authenticator supports server-side authentication.
        /// </summary>
        public bool SupportsServerSideAuthentication(IStringDictionary configuration)
        {
            // Server-side authentication needs the ExternalEndpoint key to be present and
            // non-empty. Contains is checked first, so the indexer is only read once the key is
            // known to exist.
            return configuration.Contains("ExternalEndpoint") && !String.IsNullOrEmpty(configuration["ExternalEndpoint"]);
        }

        /// <summary>
        /// Returns an OAuthClient based on configuration parameters.
        /// </summary>
        /// <param name="credentials">User credentials for logging in to M-Files.</param>
        /// <param name="configuration">Configuration parameters set by the M-Files administrator.</param>
        private OAuthClient InitializeOAuthClient(IStringDictionary credentials, IStringDictionary configuration, bool adminConsentV2)
        {
            // bool.Parse accepts only "true" or "false" after lowercasing. Any other text, such as
            // "yes", throws a FormatException that reaches the caller's catch block.
            bool allowInteractive = bool.Parse(configuration.GetValueOrDefault("AllowInteractive", "true").ToLowerInvariant());
            // Setting FullLogging here is a side effect that the catch blocks in Authenticate and
            // GetAdminConsent rely on. If parsing fails before this line, the property keeps its
            // earlier value, which is false on a fresh instance.
            FullLogging = bool.Parse(configuration.GetValueOrDefault("EnableLogging", "false").ToLowerInvariant());

            // Non-interactive use is rejected before any endpoint or client setting is examined.
            if (allowInteractive == false)
            {
                throw new ApplicationException("The OAuth plugin does not support non-interactive authentication.");
            }

            // When FlowType is absent, the authorization code flow is used.
            string flowType = configuration.GetValueOrDefault("FlowType", "AuthorizationCodeFlow");
            bool authorizationOnly = bool.Parse(configuration.GetValueOrDefault("AuthorizationOnly", "false").ToLowerInvariant());
            string responseType = configuration.GetValueOrDefault("ResponseType", "");

            if (configuration.Contains("AuthorizationEndpoint") == false)
            {
                throw new ApplicationException("The authorization endpoint has not been specified. Check the \"AuthorizationEndpoint\" setting.");
            }
            else
            {
                string authorizationEndpoint = configuration.GetValue("AuthorizationEndpoint");

                string composeTokenEndpointFromQueryParam = configuration.GetValueOrDefault("ComposeTokenEndpointFromQueryParam", "");

                // A token endpoint is required only when all of these hold: TokenEndpoint is
                // missing, the flow is not ImplicitFlow, AuthorizationOnly is false, and
                // ComposeTokenEndpointFromQueryParam is empty. For example, ImplicitFlow without
                // TokenEndpoint passes, while AuthorizationCodeFlow with neither endpoint setting
                // throws.
                if (configuration.Contains("TokenEndpoint") == false && !(flowType == "ImplicitFlow" || authorizationOnly) && String.IsNullOrEmpty(composeTokenEndpointFromQueryParam))
                {
                    throw new ApplicationException("The token endpoint has not been specified. Check the \"TokenEndpoint\" setting. Specifying the token endpoint is mandatory unless \"FlowType\" is \"ImplicitFlow\" or \"AuthorizationOnly\" is \"true\".");          
                }
                
                // When the check above lets a missing endpoint through, an empty string is passed
                // on to OAuthClient.
                string tokenEndpoint = configuration.GetValueOrDefault("TokenEndpoint", "");

                if (configuration.Contains("ClientID") == false)
                {
                    throw new ApplicationException("The OAuth 2.0 client identifier has not been specified. Check the \"ClientID\" setting. You can get the client identifier string from the registration information of this application on the authorization server.");                 
                }
                // Only the presence of ClientID is checked, so an empty value still reaches
                // OAuthClient.
                string clientID = configuration.GetValue("ClientID");
                string clientSecret = configuration.GetValueOrDefault("ClientSecret", "");
                string scope = configuration.GetValueOrDefault("Scope", "");
                string resource = configuration.GetValueOrDefault("Resource", "");
                string cookieDomainClearingList = configuration.GetValueOrDefault("ClearCookiesOfDomainsBeforeElectronicSignature", "");

                // Parameters for Sigin type enforcement.
                bool forElectronicSignature = configuration.GetValueOrDefault("AuthenticationPurpose", "").Equals("ElectronicSignature");
                // Every purpose flag reads the same AuthenticationPurpose key with an exact,
                // case-sensitive comparison, so at most one of the four flags is true. Each
                // purpose has its own prompt parameter, which can be overridden.
                string promptLoginParameter = configuration.GetValueOrDefault("PromptLoginParameter", "prompt=login");

                bool forLogInAs = configuration.GetValueOrDefault("AuthenticationPurpose", "").Equals("LogInAs");
                string promptLogInAsParameter = configuration.GetValueOrDefault("PromptLogInAsParameter", "prompt=select_account");

                bool forAdminConsent = configuration.GetValueOrDefault("AuthenticationPurpose", "").Equals("AdminConsent");
                string promptAdminConsentParameter = configuration.GetValueOrDefault("PromptAdminConsentParameter", "prompt=admin_consent");
                // An empty admin consent endpoint is passed on as is. GetAdminConsent checks
                // separately that the key exists before this method runs.
                string adminConsentEndpoint = configuration.GetValueOrDefault("AdminConsentEndpoint", "");

                bool forSilentLogin = configuration.GetValueOrDefault("AuthenticationPurpose", "").Equals("SilentLogin");
                string promptNoneParameter = configuration.GetValueOrDefault("PromptNoneParameter", "prompt=none");

                string siteRealm = configuration.GetValueOrDefault("SiteRealm", "");

                // token exchange specific configurations.
                string grantType = configuration.GetValueOrDefault("GrantType", "authorization_code");

                //AD_Authentication settings.
                bool supportsCurrentWindowsUserAuthentication = bool.Parse(configuration.GetValueOrDefault("SupportsCurrentWindowsUserAuthentication", "false").ToLowerInvariant());
                // The two Windows-user flags are parsed independently and both go to OAuthClient.
                bool currentWindowsUser = bool.Parse(configuration.GetValueOrDefault("CurrentWindowsUser", "false").ToLowerInvariant());

                bool initialAuthenticationBeforeElectronicSignature = bool.Parse(configuration.GetValueOrDefault("InitialAuthenticationBeforeElectronicSignature", "false").ToLowerInvariant());

                string domainHint = configuration.GetValueOrDefault("DomainHint", "");

                // Splitting an empty string yields a list holding one empty entry, not an empty
                // list. Entries are not trimmed, so "a, b" gives "a" and " b".
                List<string> additionalResponseParameters = configuration.GetValueOrDefault("AdditionalResponseParameters", "").Split(',').ToList();

                // PKCE with the authorization code flow is on unless it is explicitly disabled.
                bool usePkceWithAuthorizationCode = bool.Parse(configuration.GetValueOrDefault("UsePkceWithAuthorizationCode", "true").ToLowerInvariant());

                // Custom Authorization URL query parameters
                string additionalAuthorizationParameters = configuration.GetValueOrDefault("AdditionalAuthorizationParameters", "");

                var redirectUri = configuration.GetValueOrDefault("RedirectURIForNative", configuration.GetValueOrDefault("RedirectURI", "http://localhost"));
                try
                {
                    // The Uri is built only to validate the value and is then discarded. A
                    // relative or malformed value throws here and is rethrown below as an
                    // ApplicationException without the inner exception.
                    _ = new Uri(redirectUri);
                }
                catch (Exception)
                {
                    throw new ApplicationException("The OAuth configuration value for RedirectURI is not valid.");
                }

                // Return the configured OAuth client.
                return new OAuthClient(configuration, FullLogging, flowType, authorizationEndpoint, tokenEndpoint, clientID, clientSecret, redirectUri, scope, resource, cookieDomainClearingList, credentials, forElectronicSignature, promptLoginParameter, forLogInAs, promptLogInAsParameter,  forAdminConsent, promptAdminConsentParameter, adminConsentV2, adminConsentEndpoint, forSilentLogin, promptNoneParameter, siteRealm, grantType, authorizationOnly, responseType, supportsCurrentWindowsUserAuthentication, currentWindowsUser, initialAuthenticationBeforeElectronicSignature, domainHint, additionalResponseParameters, composeTokenEndpointFromQueryParam, usePkceWithAuthorizationCode, additionalAuthorizationParameters);              
            }
        }

        /// <summary>
        /// Authenticates with credentials specified in plugin configuration. Used on Mobile and when public client flow used.
        /// </summary>
        public IStringDictionary Authenticate(IStringDictionary credentials, IStringDictionary configuration, out bool cancelledByUser)
        {
            // The out parameter must be assigned before any exit, including the exception path.
            cancelledByUser = false;
            // When the user cancels, this dictionary is returned empty and no exception is thrown.
            IStringDictionary resultToken = new StringDictionary();

            try
            {
                // The parent window handle is parsed as a 32-bit integer. A non-numeric value
                // throws a FormatException, and an out-of-range value throws an OverflowException.
                var parentHWND = new IntPtr(Int32.Parse(configuration.GetValue("ParentHWND")));
                // Create the OAuth client.
                var oAuthClient = this.InitializeOAuthClient(credentials, configuration, false);
                //variable for holding error message - if any.
                string errorOccurredMessage = null;
                //variable for holding verification token for OAuth flows that use ID token (response_type=id_token).
                string verificationToken = null;
                // Variables for tokens.
                string accessToken = null;
                string refreshToken = null;
                string idToken = null;
                string authorizationToken = null;
                string additionalQueryParamValues = null;

                // See if we should just use an available refresh token instead.
                if (!String.IsNullOrEmpty(verificationToken) && oAuthClient.AccessTokenFromRefreshToken(verificationToken, out accessToken, out refreshToken))
                {
                    // We did manage to retrieve an access token with the given token!
                    // Refresh token already set.
                }
                else
                {
                    // Try to authenticate the user interactively.
                   accessToken = oAuthClient.AuthenticateUser(parentHWND, out errorOccurredMessage, out refreshToken, out cancelledByUser, out idToken, out authorizationToken, out additionalQueryParamValues);                   
                }

                // If the user cancelled, all token checks are skipped and the empty result is
                // returned.
                if (!cancelledByUser)
                {
                    // Check if error was received.
                    if (!String.IsNullOrEmpty(errorOccurredMessage))
                    {
                        // An error message from the flow takes priority over any tokens that were
                        // also returned.
                        throw new ApplicationException(errorOccurredMessage);
                    }

                    // Check that access token was given.
                    if (String.IsNullOrEmpty(accessToken) && String.IsNullOrEmpty(verificationToken) && String.IsNullOrEmpty(idToken) && String.IsNullOrEmpty(authorizationToken))
                    {
                        // One non-empty token of any kind is enough to continue.
                        throw new ApplicationException(@"No authentication token was retrieved.");
                    }
                    string additionalParams = "";
                    if (!string.IsNullOrEmpty(additionalQueryParamValues))
                    {
                        additionalParams = "Found following additional parameter values: \n\n" + additionalQueryParamValues;
                    }
                    // Only whether each token is present is logged, never its value. The
                    // FullLogging flag set during client initialization is passed along.
                    Helper.WriteToApplicationLog("OAuth\n\nReceived the following tokens from the authorization server:\n\nauthorization_code: " + (authorizationToken?.Length > 0 ? "found" : "not found") + "\n\naccess_token: " + (accessToken?.Length > 0 ? "found" : "not found") + "\n\nrefresh_token: " + (refreshToken?.Length > 0 ? "found" : "not found") + "\n\nid_token: " + (idToken?.Length > 0 ? "found" : "not found") + "\n\n" + additionalParams, EventLogEntryType.Information, FullLogging);

                    // UseIdTokenAsAccessToken forces the ID token into the "Token" entry even when
                    // an access token exists.
                    bool useIdTokenAsAccessToken = bool.Parse(configuration.GetValueOrDefault("UseIdTokenAsAccessToken", "false").ToLowerInvariant());

                    // Store access token in the credentials.
                    if (!String.IsNullOrEmpty(accessToken) && !useIdTokenAsAccessToken)
                    {
                        // The access token is used unless it is empty or the override is set. For
                        // example, an empty access token with an ID token present stores the ID
                        // token as "Token", and that value may itself be null.
                        resultToken.Add("Token", accessToken);
                        Helper.WriteToApplicationLog("OAuth\n\nUsing access_token as Token.", EventLogEntryType.Information, FullLogging);
                    }                                        
                    else
                    {
                        // For some servers, the access token is not provided, but ID token can still be used as access token                    
                        resultToken.Add("Token", idToken);
                        Helper.WriteToApplicationLog("OAuth\n\nUsing id_token as Token.", EventLogEntryType.Information, FullLogging);
                    }

                    if (!String.IsNullOrEmpty(additionalQueryParamValues))
                    {
                        // The additional parameter values are added only when non-empty, so the
                        // key may be absent from the result.
                        resultToken.Add("AdditionalQueryParamValues", additionalQueryParamValues);
                    }

                    // These three entries are always added, even when their values are null.
                    resultToken.Add("IdToken", idToken);
                    resultToken.Add("RefreshToken", refreshToken);
                    resultToken.Add("AuthorizationToken", authorizationToken);

                    // Check if OAuth/OpenID IdP URL (Issuer) has been provided.
                    JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();

                    // CanReadToken returns false for null, empty or non-JWT strings, so the
                    // "Issuer" entry appears only when the ID token is a well-formed JWT.
                    if (tokenHandler.CanReadToken(idToken))
                    {
                        // Read the received ID Token.
                        var readToken = tokenHandler.ReadJwtToken(idToken);

                        // Save the issuer.
                        resultToken.Add("Issuer", readToken.Issuer);
                    }
                }
            }
            catch (Exception e)
            {
                // The failure is logged as a warning and passed to Helper.ProcessKnownExceptions.
                // The bare throw then rethrows the original exception with its stack trace kept.
                Helper.WriteToApplicationLog("OAuth\n\nAuthentication failed:\n\n" + e, EventLogEntryType.Warning, FullLogging);

                Helper.ProcessKnownExceptions(e);

                throw;
            }
            return resultToken;
        }

        /// <summary>
        /// Requests admin consent through the browser flow, first for ClientID and then, if
        /// configured, for a separate web client ID. The adminConsentV2 flag passed to
        /// InitializeOAuthClient is true here.
        /// </summary>
        public void GetAdminConsent(IStringDictionary credentials, IStringDictionary configuration, out bool cancelledByUser)
        {
            cancelledByUser = false;

            try
            {
                // The endpoint check runs before the window handle is parsed or the client is
                // built.
                if (configuration.Contains("AdminConsentEndpoint") == false)
                {
                    throw new ApplicationException("The admin consent endpoint has not been specified. Check the \"AdminConsentEndpoint\" setting.");
                }
                else
                {
                    var parentHWND = new IntPtr(Int32.Parse(configuration.GetValue("ParentHWND")));
                    // Create the OAuth client.
                    var oAuthClient = this.InitializeOAuthClient(credentials, configuration, true);

                    string errorOccurredMessage;
                    oAuthClient.GetAdminConsent(parentHWND, out errorOccurredMessage, out cancelledByUser);

                    // Cancelling the first consent returns at once and also skips the web client
                    // round.
                    if (cancelledByUser)
                    {
                        return;
                    }
                    // Check if error was received.
                    if (!String.IsNullOrEmpty(errorOccurredMessage))
                    {
                        throw new ApplicationException(errorOccurredMessage);
                    }

                    var webAppClientId = configuration.GetValueOrDefault("ClientIDForWeb", "");
                    // A second round runs only when ClientIDForWeb is set and differs from the
                    // client ID used in the first round. For example, ClientID "A" with
                    // ClientIDForWeb "B" gives two consent prompts, while "A" for both gives one.
                    if (!String.IsNullOrEmpty(webAppClientId) && webAppClientId != oAuthClient.ClientID)
                    {
                        // Start process all over for web app
                        oAuthClient = this.InitializeOAuthClient(credentials, configuration, true);
                        // The client is rebuilt from the same configuration, and only its ClientID
                        // is replaced before the second request.
                        oAuthClient.ClientID = webAppClientId;
                        oAuthClient.GetAdminConsent(parentHWND, out errorOccurredMessage, out cancelledByUser);
                        // Cancelling the second round ends the method without an exception,
                        // leaving cancelledByUser true for the caller.
                        if (!cancelledByUser && !String.IsNullOrEmpty(errorOccurredMessage))
                        {
                            throw new ApplicationException(errorOccurredMessage);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // FullLogging may still hold a value from an earlier call when the failure
                // happened before InitializeOAuthClient ran.
                Helper.WriteToApplicationLog("OAuth\n\nGetting admin consent failed:\n\n" + e, EventLogEntryType.Warning, FullLogging);

                Helper.ProcessKnownExceptions(e);

                throw;
            }

        }

        public bool SupportsLogout(IStringDictionary configuration)
        {
            // This method reads its own logging flag instead of FullLogging, so it does not depend
            // on a client having been initialized.
            bool fullLogging = bool.Parse(configuration.GetValueOrDefault("EnableLogging", "false").ToLowerInvariant());
            string logoutEndpoint = configuration.GetValueOrDefault("LogoutEndpoint", "");



            // Check if the logout endpoint is empty.
            if (logoutEndpoint == "")
            {
                // An absent LogoutEndpoint defaults to an empty string, so missing and empty
                // values are treated the same.
                Helper.WriteToApplicationLog("OAuth\n\nLogout is not supported. The logout endpoint has not been specified. Check the \"LogoutEndpoint\" setting.", EventLogEntryType.Information, fullLogging);
                return false;
            }

            // Check if the logout endpoint contains valid URL.
            if (!(logoutEndpoint.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) || logoutEndpoint.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase)))
            {
                Helper.WriteToApplicationLog($"OAuth\n\nLogout is not supported. The specified logout endpoint \"{logoutEndpoint}\" is not valid. Check the \"LogoutEndpoint\" setting.", EventLogEntryType.Error, fullLogging);
                return false;
            }

            return true;
        }

        public void LogOut(IStringDictionary configuration, string idToken)
        {
            // SupportsLogout does the validation and logging, so LogOut does nothing when the
            // endpoint is unusable.
            if (!SupportsLogout(configuration))
            {
                return;
            }

            bool fullLogging = bool.Parse(configuration.GetValueOrDefault("EnableLogging", "false").ToLowerInvariant());
            string logoutEndpoint = configuration.GetValueOrDefault("LogoutEndpoint", "");

            if (!String.IsNullOrEmpty(idToken))
            {                
                // Uri.EscapeDataString leaves the JWT characters letters, digits, '.', '-' and '_'
                // unchanged, and escapes anything reserved.
                string newId_token_hint = "id_token_hint=" + Uri.EscapeDataString(idToken);

                UriBuilder builder = new UriBuilder(logoutEndpoint);
                // Check if there already are some HTTP parameters in the URL.
                if (builder.Query != null && builder.Query.Length > 1)
                {
                    // The Query getter returns the query with its leading '?', so Substring(1)
                    // drops it before appending, and the setter adds it back. For example, "?x=1"
                    // becomes "x=1&id_token_hint=...".
                    builder.Query = builder.Query.Substring(1) + "&" + newId_token_hint;
                }
                else
                {
                    builder.Query = newId_token_hint;
                }
                logoutEndpoint = builder.Uri.ToString();
            }


            string postLogoutRedirectUri = configuration.GetValueOrDefault("PostLogoutRedirectUri", "");
            if (!string.IsNullOrEmpty(postLogoutRedirectUri))
            {
                string newPost_logout_redirect_uri = "post_logout_redirect_uri=" + HttpUtility.UrlEncode(postLogoutRedirectUri);
                // The builder starts from the endpoint that may already carry id_token_hint, so
                // the hint comes before post_logout_redirect_uri in the final query.
                UriBuilder builder = new UriBuilder(logoutEndpoint);
                // Check if there already are some HTTP parameters in the URL.
                if (builder.Query != null && builder.Query.Length > 1)
                {
                    builder.Query = builder.Query.Substring(1) + "&" + newPost_logout_redirect_uri;
                }
                else
                {
                    builder.Query = newPost_logout_redirect_uri;
                }
                logoutEndpoint = builder.Uri.ToString();
            }

            // The fully composed endpoint, together with the method's own logging flag, is handed
            // to Helper.LogOutUser.
            Helper.LogOutUser(fullLogging, logoutEndpoint);
        }

    /// <summary>
    /// Assembly resolving event handler.
    /// </summary>
    private static Assembly CurrentDomain_AssemblyResolve(Object sender, ResolveEventArgs args)
        {            
            // Find in local assembly instead.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Expects a display name such as "Name, Version=..." and keeps the simple name before
            // the first comma.
            string assemblyName = args.Name.Substring(0, args.Name.IndexOf(','));
            string path = Path.Combine(dir, assemblyName + ".dll");
            // The lookup uses only the directory of the executing assembly, matching by file name
            // "Name.dll".
            if (File.Exists(path))
            {
                return Assembly.LoadFrom(path);
            }

            // If no file matches, this assembly is returned only when its full name equals the
            // requested name exactly. Otherwise null is returned, so the runtime reports the load
            // failure.
            return Assembly.GetExecutingAssembly().FullName == args.Name ? Assembly.GetExecutingAssembly() : null;
        }
    }

    /// <summary>
    /// Defines an exception class that is thrown when user login is required.
    /// </summary>
    [Serializable]
    internal class LoginRequiredException : Exception
    {
        /// <summary>
        /// With no message, the base Exception supplies its default message without the prefix.
        /// </summary>
        public LoginRequiredException()
        {
        }

        /// <summary>
        /// The message is stored with a "Login required: " prefix, so callers see, for example,
        /// "Login required: session expired".
        /// </summary>
        public LoginRequiredException(string message) : base("Login required: " + message)
        {
        }
    }
}
