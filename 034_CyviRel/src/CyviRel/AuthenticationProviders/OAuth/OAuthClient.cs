using CyviRel.AuthenticationProviders.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;

namespace CyviRel.AuthenticationProviders.OAuth
{
    /// <summary>
    /// A helper for obtaining tokens via OAuth authorization flows.
    /// </summary>
    public class OAuthClient
    {
        public IStringDictionary Configuration { get; set; }

        /// <summary>
        /// True to log details of the authentication flow.
        /// </summary>
        public bool FullLogging { get; protected set; }

        /// <summary>
        /// The OAuth flow used.
        /// </summary>
        public string FlowType { get; set; }

        /// <summary>
        /// The first endpoint used in the auth flow.
        /// </summary>
        public string AuthorizationEndpoint { get; set; }

        /// <summary>
        /// Optionally a URL to clear cookies for when logging out
        /// </summary>
        public string ClearCookiesFromFollowingDomains { get; set; }

        /// <summary>
        /// The ID of the application as configured at the identity provider
        /// </summary>
        public string ClientID { get; set; }
        
        /// <summary>
        /// (Optional) The secret used to check that the client ID corresponds to the application as configured at the identity provider.
        /// </summary>
        public string ClientSecret { get; set; }

        public IStringDictionary CallerSuppliedCredentials { get; set; }

        public bool ElectronicSignature { get; set; } = false;

        /// <summary>
        /// When set true, the <see cref="PromptLogInAsParameter"/> is concatenated after login prompt parameter.
        /// </summary>
        public bool LogInAs { get; set; } = false;
        /// <summary>
        /// When set true, the AdminConsent is performed.
        /// </summary>
        public bool AdminConsent { get; set; } = false;

        /// <summary>
        /// URI to which the login provider should redirect the client in the end of login.
        /// </summary>
        public string RedirectURI { get; set; }

        /// <summary>
        /// A value that identifies the resource whose token you're requesting.
        /// </summary>
        public string Resource { get; set; }

        /// <summary>
        /// The capability, service provider, or M-Files server's permissions that your client is requesting.
        /// </summary>
        public string Scope { get; set; }

        public string TokenEndpoint { get; set; }

        /// <summary>
        /// The value of the prompt parameter at the time of login. Default "login".
        /// </summary>
        public string PromptLoginParameter { get; set; }

        /// <summary>
        /// The value of the prompt parameter at the time loging in with LogInAs. Default "select_account". <seealso cref="LogInAs"/>
        /// </summary>
        public string PromptLogInAsParameter { get; set; }

        /// <summary>
        /// The value of prompt parameter on admin consent. Default "admin_consent".
        /// </summary>
        public string PromptAdminConsentParameter { get; set; }

        /// <summary>
        /// See <see cref="AdminConsentV2Endpoint"/>.
        /// </summary>
        public bool AdminConsentV2 { get; set; } = false;
        /// <summary>
        /// The endpoint of microsoft identity platform apps v2.0 used to get admin consent for application.
        /// </summary>
        public string AdminConsentV2Endpoint { get; set; }

        /// <summary>
        /// Tries to login silently.
        /// </summary>
        public bool SilentLogin { get; set; }

        /// <summary>
        /// If login is performed silently, then this value is used as prompt querystring parameter. Default "none".
        /// </summary>
        public string PromptNoneParameter { get; set; }

        /// <summary>
        /// Gets or sets the site_realm parameter to be included in authorization URL. This enables linking of accounts between different AAD tenants.
        /// </summary>
        public string SiteRealm { get; set; }
        public string GrantType { get; set; }
        /// <summary>
        /// Don't make the token request, but instead return the authorization response at the first stage.
        /// </summary>
        public bool AuthorizationOnly { get; set; }

        /// <summary>
        /// The response_type Oauth parameter. Useful when needing to get something else than code and access_token from the authorizations endpoint, e.g. when using Keycloak with resource owner credentials.
        /// </summary>
        public string ResponseTypeOverride { get; set; }

        public bool SupportsCurrentWindowsUserAuthentication { get; set; }
        public bool CurrentWindowsUser { get; set; }
        public bool ShowErrorsToUser { get; set; }
        /// <summary>
        /// When signing electronically, only authentication is allowed by this service. Eg. SAP direct database electronically signed events.
        /// </summary>
        public bool InitialAuthenticationBeforeElectronicSignature { get; set; } = false;

        public string DomainHint { get; set; }

        public List<string> AdditionalResponseParams { get; set; }
        public string ComposeTokenEndpointFromQueryParam { get; set; }
        public bool UsePkceWithAuthorizationCode { get; set; }

        /// <summary>
        /// If the identity provider requires some additional parameters to the authorization request URL, 
        /// they can be put into this setting e.g. when using the Resource owner credentials flow with some providers.
        /// </summary>
        public string AdditionalAuthorizationParameters { get; set; }

        #region Properties

        // Holds the verifier for PKCE, for one login. Must be reset to null after every login.
        public string PkceVerifier { get; set; }

        #endregion
        
        public OAuthClient(IStringDictionary configuration, bool fullLogging, string flowType, string authorizationEndpoint, string tokenEndpoint, string clientID, string clientSecret, string redirectURI, string scope, string resource, string clearCookiesFromFollowingDomais, IStringDictionary callerSuppliedCredentials, bool electronicSignature, string promptLoginParameter, bool logInAs, string promptLogInAsParameter, bool adminConsent, string promptAdminConsentParameter, bool adminConsentV2, string adminconsentV2Endpoint, bool silentLogin, string promptNoneParameter, string site_realm, string grantType, bool authorizationOnly, string responseTypeOverride, bool supportsCurrentWindowsUserAuthentication, bool currentWindowsUser, bool initialAuthenticationBeforeElectronicSignature, string domainHint, List<string> additionaltResponseParameters, string composeTokenEndpointFromQueryParam, bool usePkceWithAuthorizationCode, string additionalAuthorizationParameters)
        {
            Configuration = configuration;
            FullLogging = fullLogging;
            FlowType = flowType;
            AuthorizationEndpoint = authorizationEndpoint;
            TokenEndpoint = tokenEndpoint;
            ClientID = clientID;
            ClientSecret = clientSecret;
            RedirectURI = redirectURI;
            Scope = scope;
            Resource = resource;
            ClearCookiesFromFollowingDomains = clearCookiesFromFollowingDomais;
            CallerSuppliedCredentials = callerSuppliedCredentials;
            ElectronicSignature = electronicSignature;
            PromptLoginParameter = promptLoginParameter;
            LogInAs = logInAs;
            PromptLogInAsParameter = promptLogInAsParameter;
            AdminConsent = adminConsent;
            PromptAdminConsentParameter = promptAdminConsentParameter;
            AdminConsentV2 = adminConsentV2;
            AdminConsentV2Endpoint = adminconsentV2Endpoint;
            SilentLogin = silentLogin;
            PromptNoneParameter = promptNoneParameter;
            SiteRealm = site_realm;
            GrantType = grantType;
            AuthorizationOnly = authorizationOnly;
            ResponseTypeOverride = responseTypeOverride;
            SupportsCurrentWindowsUserAuthentication = supportsCurrentWindowsUserAuthentication;
            CurrentWindowsUser = currentWindowsUser;
            InitialAuthenticationBeforeElectronicSignature = initialAuthenticationBeforeElectronicSignature;
            DomainHint = domainHint;
            AdditionalResponseParams = additionaltResponseParameters;
            ComposeTokenEndpointFromQueryParam = composeTokenEndpointFromQueryParam;
            UsePkceWithAuthorizationCode = usePkceWithAuthorizationCode;
            AdditionalAuthorizationParameters = additionalAuthorizationParameters;
            PkceVerifier = null;
            this.ShowErrorsToUser = true;
            if (this.SilentLogin) this.ShowErrorsToUser = false;
        }

        private class OAuthRefreshTokenResponse
        {
            public OAuthRefreshTokenResponse() { }

            public string access_token { get; set; }
            public string refresh_token { get; set; }
            public string id_token { get; set; }
        }
        public class OAuthError
        {
            public OAuthError() { }
            public string error { get; set; }
            public string error_description { get; set; }
        }

        #region Authentication steps

        private class OAuthNoResult
        {
        }

        internal static Dictionary<string, string> GetAdditionalHttpHeaders(IStringDictionary configuration)
        {
            Dictionary<string, string> additionalHeaders = new Dictionary<string, string>();
            if (bool.Parse(configuration.GetValueOrDefault("AddBasicAuthenticationToTokenRequest", "false")))
                additionalHeaders.Add("Authorization", GetSecretsAsAuthorizationHeader(configuration));
            return additionalHeaders;
        }

        internal static string GetSecretsAsAuthorizationHeader(IStringDictionary configuration)
        {
            string clientId = configuration.GetValueOrDefault("ClientID", "");
            string clientSecret = configuration.GetValueOrDefault("ClientSecret", "");
            return "Basic " + Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(clientId + ":" + clientSecret));
        }

        class AuthenticationThreadParams
        {
            public AuthenticationThreadParams(IntPtr parentHwnd)
            {
                this.ParentHwnd = parentHwnd;
            }

            public IntPtr ParentHwnd { get; set; }
            public string ErrorMessage { get; set; }
            public string RefreshToken { get; set; }
            public string AccessToken { get; set; }
            /// <summary>
            /// Always returned with open id connect flows.
            /// </summary>
            public string IdToken { get; set; }
            public bool CancelledByUser { get; set; }
            /// <summary>
            /// Set if authorization was requested, but not the access token directly.
            /// </summary>
            public string AuthorizationCode { get; set; }
            public string AdditionalQueryParamValues { get; set; }
        }

        class AdminConsentThreadParams
        {
            public AdminConsentThreadParams(IntPtr parentHwnd)
            {
                this.ParentHwnd = parentHwnd;
            }

            public IntPtr ParentHwnd { get; set; }
            public string ErrorMessage { get; set; }
            public bool CancelledByUser { get; set; }
        }

        /// <summary>
        /// Entry point for the authentication logic. Start a new thread for STA support.
        /// </summary>
        public string AuthenticateUser(IntPtr parentHwnd, out string errorMessage, out string refreshToken, out bool cancelledByUser, out string idToken, out string authorizationCode, out string additionalParameterValues)
        {
            // The browser window must run on a single-threaded apartment thread, so the login runs
            // on its own STA thread and this call blocks until it ends.
            var loginThread = new Thread(AuthenticationThread);
            loginThread.SetApartmentState(ApartmentState.STA);
            var threadParams = new AuthenticationThreadParams(parentHwnd);
            loginThread.Start(threadParams);
            // Join only returns once the window's message loop has ended, so the out values below
            // are read after the thread has filled them in.
            loginThread.Join();

            errorMessage = threadParams.ErrorMessage;
            refreshToken = threadParams.RefreshToken;
            cancelledByUser = threadParams.CancelledByUser;
            idToken = threadParams.IdToken;
            authorizationCode = threadParams.AuthorizationCode;
            additionalParameterValues = threadParams.AdditionalQueryParamValues;

            // Null when the flow yielded no access token, for example on cancel, error or an
            // authorization-code-only result.
            return threadParams.AccessToken;
        }

        /// <summary>
        /// Entry point for the admin consent logic. Start a new thread for STA support.
        /// </summary>
        public void GetAdminConsent(IntPtr parentHwnd, out string errorMessage, out bool cancelledByUser)
        {
            // Same STA thread pattern as AuthenticateUser; only the error and the cancel flag are
            // reported back.
            var loginThread = new Thread(AdminConsentThread);
            loginThread.SetApartmentState(ApartmentState.STA);
            var threadParams = new AdminConsentThreadParams(parentHwnd);
            loginThread.Start(threadParams);
            loginThread.Join();

            errorMessage = threadParams.ErrorMessage;
            cancelledByUser = threadParams.CancelledByUser;
        }

        public bool AccessTokenFromRefreshToken(string refreshToken, out string accessToken, out string updatedRefreshToken)
        {
            try
            {
                var uri = this.TokenEndpoint;

                var data = "";
                var ampersand = "&";

                // The body is built in application/x-www-form-urlencoded form, so every value is
                // escaped with EscapeDataString.
                data += string.Format("grant_type={0}", Uri.EscapeDataString("refresh_token"));
                data += ampersand;
                data += string.Format("refresh_token={0}", Uri.EscapeDataString(refreshToken));
                data += ampersand;
                // With a site realm the client id is sent as "ClientID@SiteRealm", for example
                // "abc@xyz" escaped to "abc%40xyz".
                if (string.IsNullOrEmpty(this.SiteRealm))
                {
                    data += string.Format("client_id={0}", Uri.EscapeDataString(this.ClientID));
                }
                else
                {
                    data += string.Format("client_id={0}", Uri.EscapeDataString(this.ClientID + "@" + this.SiteRealm));
                }
                if (!string.IsNullOrEmpty(this.Resource))
                {
                    data += ampersand;
                    data += string.Format("resource={0}", Uri.EscapeDataString(this.Resource));
                }
                if (!string.IsNullOrEmpty(this.ClientSecret))
                {
                    data += ampersand;
                    data += string.Format("client_secret={0}", Uri.EscapeDataString(this.ClientSecret));
                }

                // Keep the refresh token and the client secret out of the log.
                var logData = data;
                if (!string.IsNullOrEmpty(refreshToken))
                    logData = logData.Replace(Uri.EscapeDataString(refreshToken), "***");
                if (!string.IsNullOrEmpty(this.ClientSecret))
                    logData = logData.Replace(Uri.EscapeDataString(this.ClientSecret), "***");

                Helper.WriteToApplicationLog(string.Format("OAuth\n\nPOST request to \"{0}\":\n\n{1}\n", uri, logData), EventLogEntryType.Information, this.FullLogging);

                Stream bodyStream = new MemoryStream(Encoding.UTF8.GetBytes(data));

                OAuthRefreshTokenResponse result = null;
                // Any HTTP error is raised as ApplicationException by MakeRequest and lands in the
                // catch below, so failures return false rather than throwing.
                OAuthClient.MakeRequest("POST", "application/x-www-form-urlencoded", uri, bodyStream, this.FullLogging, GetAdditionalHttpHeaders(this.Configuration), out result);

                // Both tokens must be present; a response carrying only an access token counts as
                // failure and keeps the old refresh token.
                if (!string.IsNullOrEmpty(result.refresh_token) && !string.IsNullOrEmpty(result.access_token))
                {
                    updatedRefreshToken = result.refresh_token;
                    accessToken = result.access_token;
                    return true;
                }
            }
            catch (Exception e)
            {
                Helper.WriteToApplicationLog("OAuth\n\nGetting a new access token from the authorization server by using a refresh token failed:\n\n" + e, EventLogEntryType.Information, this.FullLogging);
            }

            // On failure the caller gets back the same refresh token it passed in and a null
            // access token.
            updatedRefreshToken = refreshToken;
            accessToken = null;
            return false;
        }

        /// <summary>
        /// Reads the response as JSON when the trimmed text is wrapped in braces, otherwise as
        /// form-encoded pairs, and deserializes either into ResultType.
        /// </summary>
        internal static void MakeRequest<ResultType>(string verb, string contentType, string uri, Stream body, bool fullLogging, Dictionary<string, string> httpHeaders, out ResultType result) where ResultType : class, new()
        {
            result = default(ResultType);
            HttpWebResponse response = MakeRequest(verb, contentType, uri, body, fullLogging, httpHeaders, false);
            try
            {
                // OAuthNoResult callers want no body, so an empty instance is returned without
                // reading the stream.
                if (typeof(ResultType) == typeof(OAuthNoResult))
                {
                    result = Activator.CreateInstance<ResultType>();
                    return;
                }

                var responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
                if (responseText.Trim().StartsWith("{") && responseText.Trim().EndsWith("}"))
                {
                    Helper.WriteToApplicationLog(string.Format("OAuth\n\nResponse from \"{0}\" contains JSON formatted data.", uri), EventLogEntryType.Information, fullLogging);
                    result = JsonConvert.DeserializeObject<ResultType>(responseText);
                    return;
                }

                // Form encoded response, convert it to JSON for deserialization.
                var json = JsonConvert.SerializeObject(OAuthHelper.NamedValueCollectionToDictionary(HttpUtility.ParseQueryString(responseText)), Formatting.Indented);
                // Query-string parsing lets a body such as "access_token=a&refresh_token=b" map
                // onto the same properties as JSON.
                result = JsonConvert.DeserializeObject<ResultType>(json);
            }
            finally
            {
                // The response is always closed, including when deserialization throws.
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Sends a request and returns the open response; the caller must close it. Non-success
        /// statuses are turned into ApplicationException.
        /// </summary>
        internal static HttpWebResponse MakeRequest(string verb, string contentType, string uri, Stream body, bool fullLogging, Dictionary<string, string> httpHeaders, bool includeExpect100Continue = false)
        {
            // This sets the protocol for the whole process, not just this request, and limits it
            // to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = WebRequest.Create(uri) as HttpWebRequest;
            HttpWebResponse response;
            foreach (var header in httpHeaders)
            {
                request.Headers.Add(header.Key, header.Value);
            }
            if (!includeExpect100Continue)
            {
                // Turning off Expect: 100-continue makes the body go out with the headers instead
                // of waiting for an interim reply.
                request.ServicePoint.Expect100Continue = false;
                Helper.WriteToApplicationLog(string.Format("OAuth: Including the Expect100Continue: {0}", request.ServicePoint.Expect100Continue), EventLogEntryType.Information, fullLogging);
            }
            request.Method = verb;
            // A null content type leaves the request's default in place.
            if (contentType != null)
                request.ContentType = contentType;

            if (body != null)
            {
                byte[] buffer = new byte[4096];
                int bytesRead = 0;
                using (Stream requestStream = request.GetRequestStream())
                {
                    while ((bytesRead = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        requestStream.Write(buffer, 0, bytesRead);
                    }
                    requestStream.Close();
                }
            }

            response = null;
            try
            {
                response = request.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                string errorText = "";
                // The error response body is read before closing so that an OAuth error JSON can
                // be turned into the exception text.
                response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    errorText = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    response.Close();
                }
                Helper.WriteToApplicationLog(string.Format("OAuth\n\nResponse from \"{0}\"\n\nHTTP status {1}", uri, response?.StatusCode), EventLogEntryType.Information, fullLogging);

                OAuthError error = null;
                try
                {
                    // Bodies that are not JSON are ignored, and the message falls back to the
                    // WebException text.
                    error = JsonConvert.DeserializeObject<OAuthError>(errorText);
                }
                catch
                {
                }
                if (error != null)
                    throw new ApplicationException(error.error + ": " + error.error_description, ex);
                throw new ApplicationException(ex.Message, ex);
            }
            return response;
        }

        /// <summary>
        /// Runs on the STA thread; the awaits continue on this thread's message loop, and the
        /// results are copied into the shared params object before the thread ends.
        /// </summary>
        private void AuthenticationThread(object obj)
        {
            AuthenticationThreadParams threadParams = obj as AuthenticationThreadParams;

            var authenticationWindow = RunAuthenticationWindow(threadParams.ParentHwnd);

            threadParams.ErrorMessage = authenticationWindow.ErrorMessage;
            threadParams.RefreshToken = authenticationWindow.RefreshToken;
            threadParams.AccessToken = authenticationWindow.AccessToken;
            threadParams.IdToken = authenticationWindow.IdToken;
            threadParams.AuthorizationCode = authenticationWindow.AuthorizationCode;
            threadParams.CancelledByUser = authenticationWindow.CancelledByUser;
            threadParams.AdditionalQueryParamValues = authenticationWindow.AdditionalQueryParamValues;
        }

        /// <summary>
        /// Runs the authentication window on this thread and pumps the thread's messages until
        /// the window task completes, so that its continuations run here.
        /// </summary>
        private AuthenticationFormBase RunAuthenticationWindow(IntPtr parentHwnd)
        {
            var authenticationTask = HandleAuthenticationWindow(parentHwnd);
            NativeMessage message;
            while (!authenticationTask.IsCompleted && GetMessage(out message, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
            return authenticationTask.GetAwaiter().GetResult();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeMessage
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int ptX;
            public int ptY;
        }

        [DllImport("user32.dll")]
        private static extern int GetMessage(out NativeMessage msg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref NativeMessage msg);

        [DllImport("user32.dll")]
        private static extern IntPtr DispatchMessage(ref NativeMessage msg);

        private void AdminConsentThread(object obj)
        {
            AdminConsentThreadParams threadParams = obj as AdminConsentThreadParams;

            var authenticationWindow = RunAuthenticationWindow(threadParams.ParentHwnd);

            threadParams.ErrorMessage = authenticationWindow.ErrorMessage;
            threadParams.CancelledByUser = authenticationWindow.CancelledByUser;
        }

        private async System.Threading.Tasks.Task<AuthenticationFormBase> HandleAuthenticationWindow(IntPtr parentHwnd)
        {
            // The WebView2 control is initialized asynchronously before the form is shown.
            var authenticationWindow = new AuthenticationFormWebView2(this);
            await authenticationWindow.InitializeComponentAsync();

            NativeWindow nativeWindow = null;
            try
            {
                nativeWindow = GetWindowFromHwnd(parentHwnd);

                authenticationWindow.StartPosition = FormStartPosition.CenterParent;
                authenticationWindow.Show(nativeWindow);

                // Before Windows 11, the hidden off-screen dialog is shown and closed to let this
                // process take foreground activation so the login form can come to the front.
                if (!SystemEnvironmentHelper.IsWindows11OrLater())
                {
                    using (var activateForm = new ActivateForm()
                    {
                        FormBorderStyle = FormBorderStyle.FixedToolWindow,
                        ShowInTaskbar = false,
                        StartPosition = FormStartPosition.Manual,
                        Location = new System.Drawing.Point(-2000, -2000),
                        Size = new System.Drawing.Size(1, 1),
                        Visible = false,
                    })
                    {
                        activateForm.ShowDialog(); // required to "pull" our form in the foreground.
                        activateForm.Activate();
                    }
                }

                // TopMost keeps the login window above the host application's window.
                authenticationWindow.TopMost = true;
                authenticationWindow.Activate();
                // Application.Run is skipped when the form already closed during initialization,
                // since running a disposed form would throw.
                if (!authenticationWindow.IsDisposed)
                    Application.Run(authenticationWindow);

                // The form is returned after its message loop ends so callers can read the tokens
                // and error state it collected.
                return authenticationWindow;
            }
            finally
            {
                // The borrowed parent handle is released, not destroyed, because the host still
                // owns that window.
                if (null != nativeWindow)
                    nativeWindow.ReleaseHandle();
            }
        }

        private NativeWindow GetWindowFromHwnd(IntPtr handle)
        {
            NativeWindow nativeWindow = null;
            try
            {
                // Unfortunately the OAuth client hosting our SAML client uses an IntPtr instead of an IWin32Window as its parent handle.
                // As the NativeWindow wraps the HWND, we need to use that to pass a IWin32Window we can use as parent.
                // https://learn.microsoft.com/en-us/dotnet/api/system.windows.forms.nativewindow
                nativeWindow = new System.Windows.Forms.NativeWindow();
                // AssignHandle only attaches to the existing window; ReleaseHandle must be called
                // later to detach.
                nativeWindow.AssignHandle(handle);
                return nativeWindow;
            }
            finally
            {
                handle = IntPtr.Zero;
            }
        }

        #endregion
    }

}
