using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.IO;
using System.Web;
using System.Net;
using CyviRel.AuthenticationProviders;

namespace CyviRel.AuthenticationProviders.OAuth
{
	/// <summary>
	/// Defines an x-app login UI and the logics for the login.
	/// </summary>
	public partial class AuthenticationForm : Form
	{
		/// <summary>
		/// The OAuthClient that uses this.
		/// </summary>
		private OAuthClient OAuthClient;

		/// <summary>
		/// Caller supplied parameters that need to be passed to C# code on the client side.
		/// </summary>
		public Dictionary<string, string> AdditionalParameters;

		/// <summary>
		/// The two about:blank steps run in order before the real request. DocumentCompleted
		/// advances one step per about:blank completion, and the existing note there says Login As
		/// shows no UI without them.
		/// </summary>
		private enum InitializationStates
		{
			NavigatingToFirstAboutBlank = 0,
			NavigatingToSecondAboutBlank,
			AuthenticationRequestSent
		}

		/// <summary>
		/// This must start at the first step. The form's first about:blank completion triggers the
		/// second navigation, and only the completion after that sends the request.
		/// </summary>
		private InitializationStates initState = InitializationStates.NavigatingToFirstAboutBlank;

		/// <summary>
		/// Value for state parameter
		/// </summary>
		private string State { get; set; }

		/// <summary>
		/// Value for nonce parameter
		/// </summary>
		private string Nonce { get; set; }

		/// <summary>
		/// Constructs and initializes the instance.
		/// </summary>
		/// <param name="oauthClient">The OAuthClient which constructed us.</param>
		public AuthenticationForm(OAuthClient oauthClient)
		{
			// InitializeComponent wires the browser and form events, so it must run before any
			// navigation.
			InitializeComponent();

			OAuthClient = oauthClient;

			// Every result starts unset, so FormClosing can tell a completed login from a
			// cancelled one.
			this.AccessToken = null;
			this.RefreshToken = null;
			this.AuthorizationCode = null;
			this.CancelledByUser = false;
		}

		/// <summary>
		/// The refresh token. Available after successful login.
		/// </summary>
		public string RefreshToken
		{
			get;
			private set;
		}

		/// <summary>
		/// The access token. Available after successful login.
		/// </summary>
		public string AccessToken
		{
			get;
			private set;
		}

		/// <summary>
		/// Was the login cancelled by the user?
		/// </summary>
		public bool CancelledByUser
		{
			get;
			set;
		}

		/// <summary>
		/// The OpenID Connect ID Token. Available after successful login.
		/// </summary>
		public string IdToken
		{
			get;
			set;
		}

		/// <summary>
		/// The OAuth Authorization Code. Available after successful login.
		/// </summary>
		public string AuthorizationCode
		{
			get;
			set;
		}

		/// <summary>
		/// Additional parameters as list of key value pairs as JSON, for example "{a: 1, b: {q: 2, w: 3}, c: 4}".
		/// </summary>
		public string AdditionalQueryParamValues
		{
			get;
			set;
		}

		/// <summary>
		/// Error message if login was not completed succesfully.
		/// </summary>
		public string ErrorMessage
		{
			get;
			set;
		}

		/// <summary>
		/// Occurs when the document in a System.Windows.Forms.WebBrowser control is completely loaded.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The event data.</param>
		private void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			// In .NET 4.0, .NET 4.5 and .NET 4.5.1, we use initialization states, because otherwise Login As does not work (does not display any user interface).
			if (e.Url.AbsoluteUri.Equals(@"about:blank", StringComparison.InvariantCultureIgnoreCase))
			{
				// Only about:blank completions reach this switch. Once the request has been sent,
				// later about:blank loads fall into the first case and do nothing.
				switch (initState)
				{
					case InitializationStates.AuthenticationRequestSent:
						// Login complete after document finished loading.
						break;
					case InitializationStates.NavigatingToFirstAboutBlank:
						// The state moves on before Navigate, so the completion of this navigation
						// is handled by the next case rather than this one again.
						initState = InitializationStates.NavigatingToSecondAboutBlank;
						webBrowser.Navigate(@"about:blank");
						break;
					case InitializationStates.NavigatingToSecondAboutBlank:
						// The state is set before sending, so a failed send is never retried by a
						// later about:blank completion.
						initState = InitializationStates.AuthenticationRequestSent;

						try
						{
							SendAuthenticationRequest();
						}
						catch (Exception err)
						{
							if (OAuthClient.ShowErrorsToUser)
								MessageBox.Show(err.Message, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
							else
								ErrorMessage = err.Message;

							// The navigation is stopped before Close, so no further browser events
							// drive the flow after the failure.
							webBrowser.Stop();

							this.Close();
						}
						break;
				}
			}

		}

		/// <summary>
		/// Occurs after the WebBrowser control has navigated to a new document.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The event data.</param>
		private void webBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
		{
			Helper.WriteToApplicationLog(string.Format("OAuth\n\nCompleted navigation to \"{0}\".", e.Url.AbsoluteUri), System.Diagnostics.EventLogEntryType.Information, this.OAuthClient.FullLogging);

			// Only the host is compared, so any path, port or query on the redirect host counts as
			// the redirect. RedirectURI must parse as an absolute URI on every navigation.
			Uri redirectUri = new Uri(OAuthClient.RedirectURI);

			// Is this the redirect URL?
			if (e.Url.Host.Equals(redirectUri.Host, StringComparison.InvariantCultureIgnoreCase))
			{
			
				// The form closes unless a re-login request is issued below. That case keeps the
				// form open for the new request.
				var closeForm = true;

				try
				{

					// Process the response from the authorization endpoint.
					var authResponseUri = e.Url;

					AuthenticationCompleted(authResponseUri);
				}
				// In silent login, if we hit login_required, we have "lost" our credentials, and need to request interactive login.
				catch (LoginRequiredException ex)
				{
					// A LoginRequiredException outside these two cases sets no ErrorMessage. The
					// form then closes, and FormClosing may mark it as cancelled.
					if (OAuthClient.SilentLogin
						|| (OAuthClient.ElectronicSignature && OAuthClient.InitialAuthenticationBeforeElectronicSignature))
					{
						// The initial successful login phase went well. Perform re-login to complete electronic signature
						OAuthClient.InitialAuthenticationBeforeElectronicSignature = false;

						Helper.WriteToApplicationLog("OAuth\n\nError when requesting login to \"" + e.Url.AbsoluteUri + "\":\n\n \"" + ex.Message + "\".", System.Diagnostics.EventLogEntryType.Information, this.OAuthClient.FullLogging);

						// Force prompt=login_as
						OAuthClient.LogInAs = true;

						Helper.WriteToApplicationLog(string.Format("OAuth\n\nRe-authentication to \"{0}\" with prompt OAuthClient.LogInAs value \"{1}\".", e.Url.AbsoluteUri, OAuthClient.LogInAs), System.Diagnostics.EventLogEntryType.Information, this.OAuthClient.FullLogging);

						closeForm = false;

						SendAuthenticationRequest();
					}

				}
				catch (Exception ex)
				{
					// Show message to user if that's what the caller wants.
					if (OAuthClient.ShowErrorsToUser)
						MessageBox.Show(ex.Message, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					else
						ErrorMessage = ex.Message;
				}
				finally
				{

					// Close the form.
					if (closeForm)
					{
						webBrowser.Stop();
						this.Close();
					}
				}
			}

		}

		/// <summary>
		/// Occurs before the WebBrowser control navigates to a new document.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The event data.</param>
		private void webBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
		{
			Helper.WriteToApplicationLog(string.Format("OAuth\n\nNavigating to \"{0}\".", e.Url.AbsoluteUri), System.Diagnostics.EventLogEntryType.Information, this.OAuthClient.FullLogging);

			Uri redirectUri = new Uri(OAuthClient.RedirectURI);

			// Is this the redirect URL?
			if (e.Url.Host.Equals(redirectUri.Host, StringComparison.InvariantCultureIgnoreCase))
			{

				var closeForm = true;

				try
				{
					// In the initial phase of an electronic signature, simulate login_required to force a re-login
					if (OAuthClient.ElectronicSignature && OAuthClient.InitialAuthenticationBeforeElectronicSignature)
					{
						// In the first phase of an electronic signature, the response is discarded
						// before it is read. This forces a second, interactive login.
						throw new LoginRequiredException();
					}

					// Process the response from the authorization endpoint.
					var authResponseUri = e.Url;

					AuthenticationCompleted(authResponseUri);
				}
				// In silent login, if we hit login_required, we have "lost" our credentials, and need to request interactive login.
				catch (LoginRequiredException ex)
				{
					// The electronic-signature flag is cleared before re-sending. Otherwise the
					// next redirect would hit the simulated login_required above again and loop.
					if (OAuthClient.SilentLogin
						|| (OAuthClient.ElectronicSignature && OAuthClient.InitialAuthenticationBeforeElectronicSignature))
					{
						// The initial successful login phase went well. Perform re-login to complete electronic signature
						OAuthClient.InitialAuthenticationBeforeElectronicSignature = false;
						
						Helper.WriteToApplicationLog("OAuth\n\nError when requesting login to \"" + e.Url.AbsoluteUri + "\":\n\n \"" + ex.Message + "\".", System.Diagnostics.EventLogEntryType.Information, this.OAuthClient.FullLogging);

						// Force prompt=login_as
						OAuthClient.LogInAs = true;

						Helper.WriteToApplicationLog(string.Format("OAuth\n\nRe-authentication to \"{0}\" with prompt OAuthClient.LogInAs value \"{1}\".", e.Url.AbsoluteUri, OAuthClient.LogInAs), System.Diagnostics.EventLogEntryType.Information, this.OAuthClient.FullLogging);

						closeForm = false;

						SendAuthenticationRequest();
					}
					
				}
				catch (Exception ex)
				{
					// Show message to user if that's what the caller wants.
					if (OAuthClient.ShowErrorsToUser)
						MessageBox.Show(ex.Message, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					else
						ErrorMessage = ex.Message;
				}
				finally
				{

					// Close the form.
					if (closeForm)
					{
						// Cancelling keeps the browser from loading the redirect URI itself. When
						// a re-login is sent instead, the new Navigate replaces this navigation.
						e.Cancel = true;
						webBrowser.Stop();
						this.Close();
					}
				}
			}

		}

		/// <summary>
		/// Process the last step in the authentication procedure, that is when the authentication server has redirected to the app registered redirect url.
		/// </summary>
		/// <param name="finalUri">The redirect uri.</param>
		private void AuthenticationCompleted(Uri finalUri)
		{
			Helper.WriteToApplicationLog(
				string.Format(
					"OAuth\n\nReceived the following response from the authorization server:\n\n{0}",
					finalUri.AbsoluteUri), System.Diagnostics.EventLogEntryType.Information, this.OAuthClient.FullLogging);

			// Validate the state parameter.
			ValidateStateParameter(finalUri);

			// See which flow is used, then handle accordingly.
			var authorizationCode = "";
			// Outputs start empty, and a flow that does not produce a value leaves it empty. For
			// example, ImplicitFlow never sets authorizationCode or refreshToken.
			var idToken = "";
			var accessToken = "";
			var refreshToken = "";

			// The flow type is matched as an exact, case-sensitive string. Unknown values throw
			// here and in SendAuthenticationRequest.
			switch (OAuthClient.FlowType)
			{
				case "AuthorizationCodeFlow":
					{
						// Load the authorization code.
						GetAuthorizationCodeFromUri(finalUri, lookInQuery: true, lookInFragment: false, authorizationCode: out authorizationCode);

						// Check possible requested additional params
						AdditionalParameters = new Dictionary<string, string>();
						// The code flow returns its parameters in the query only. The empty
						// dictionary assigned just above is replaced by the out argument.
						ExtractAdditionalParameteresFromUri(finalUri, OAuthClient.AdditionalResponseParams, true, false, out AdditionalParameters);
						AdditionalQueryParamValues = JsonConvert.SerializeObject(AdditionalParameters, Formatting.Indented);

						// Make a token request.
						if (!OAuthClient.AuthorizationOnly)
						{
							// With AuthorizationOnly set, only the code and additional parameters
							// are returned, and all tokens stay empty.
							MakeTokenRequest(OAuthClient, authorizationCode, AdditionalParameters, out idToken, out accessToken, out refreshToken);
						}
					}
					break;

				case "ImplicitFlow":
					{
						// Get the tokens.
						GetTokensFromUri(finalUri, lookInQuery: false, lookInFragment: true, idToken: out idToken, accessToken: out accessToken);
					}
					break;

				case "HybridFlow":
					{
						// Get the tokens.
						GetTokensFromUri(finalUri, lookInQuery: false, lookInFragment: true, idToken: out idToken, accessToken: out accessToken);

						// Load the authorization code.
						GetAuthorizationCodeFromUri(finalUri, lookInQuery: false, lookInFragment: true, authorizationCode: out authorizationCode);

						// Check possible requested additional params
						AdditionalParameters = new Dictionary<string, string>();
						// The hybrid flow may return parameters in either the query or the
						// fragment, so both are searched.
						ExtractAdditionalParameteresFromUri(finalUri, OAuthClient.AdditionalResponseParams, true, true, out AdditionalParameters);
						AdditionalQueryParamValues = JsonConvert.SerializeObject(AdditionalParameters, Formatting.Indented);

						// Make a token request.
						if (!OAuthClient.AuthorizationOnly)
						{
							// Tokens from the token endpoint overwrite those read from the
							// fragment above.
							MakeTokenRequest(OAuthClient, authorizationCode, AdditionalParameters, out idToken, out accessToken, out refreshToken);
						}

					}
					break;
				
				default:
					throw new ApplicationException(string.Format("The authorization flow type \"{0}\" is not supported.", OAuthClient.FlowType));
			}

			// Results are published only after every step succeeded. Any throw above leaves the
			// previous values in place.
			AuthorizationCode = authorizationCode;
			IdToken = idToken;
			AccessToken = accessToken;
			RefreshToken = refreshToken;
		}

		/// <summary>
		/// Start the process of making a token request which is required for obtaining an access token and optionally an ID token and a refresh token.
		/// </summary>
		/// <param name="oauthclient">The OAuthClient.</param>
		/// <param name="authorizationCode">Authorization code.</param>
		/// <param name="additionalParameters">Additional parameters.</param>
		/// <param name="idToken">OpenID Connect identity token.</param>
		/// <param name="accessToken">OAuth 2.0 access token.</param>
		/// <param name="refreshToken">OAuth 2.0 refresh code.</param>
		private static void MakeTokenRequest(OAuthClient oauthclient, string authorizationCode, Dictionary<string, string> additionalParameters, out string idToken, out string accessToken, out string refreshToken)
		{
			// The endpoint is composed only when none is configured. The setting has the form
			// "name:format", and the value of additional parameter "name" fills {0} in the format.
			// For example, "p:{0}/token" with p = "x1" gives "x1/token".
			if (!string.IsNullOrEmpty(oauthclient.ComposeTokenEndpointFromQueryParam) && string.IsNullOrEmpty(oauthclient.TokenEndpoint))
			{
				// Splitting into at most 2 parts keeps any colons in the format, such as a scheme,
				// in the second part.
				var ComposeTokenParams = oauthclient.ComposeTokenEndpointFromQueryParam.Split(new char[] { ':' }, 2).ToList();
				if (ComposeTokenParams != null && ComposeTokenParams.Count == 2)
				{
					// If the named parameter was not returned, TokenEndpoint stays empty and the
					// check below throws.
					if (additionalParameters.ContainsKey(ComposeTokenParams[0]))
					{
						oauthclient.TokenEndpoint = string.Format(ComposeTokenParams[1], additionalParameters[ComposeTokenParams[0]]);
					}
				}
				Helper.WriteToApplicationLog("Formed following token endpoint: '" + oauthclient.TokenEndpoint + "' from '" + oauthclient.ComposeTokenEndpointFromQueryParam + "' and '" + ComposeTokenParams[0] + "'", System.Diagnostics.EventLogEntryType.Information, oauthclient.FullLogging);
			}

			// This check covers both a missing configuration and a failed composition.
			if (string.IsNullOrEmpty(oauthclient.TokenEndpoint))
				throw new ApplicationException("The token endpoint has not been specified.");

			// See http://tools.ietf.org/html/rfc6749#section-4.1.3 when writing the code below.

			// Build the request body.
			var requestUri = oauthclient.TokenEndpoint;

			var requestBody = "";
			string delimiter = "&";

			// The body is form-urlencoded, with each value escaped and joined by '&'.
			requestBody += string.Format("grant_type={0}", Uri.EscapeDataString(oauthclient.GrantType));
			requestBody += delimiter;

			requestBody += string.Format("code={0}", Uri.EscapeDataString(authorizationCode));
			if (!string.IsNullOrEmpty(oauthclient.RedirectURI))
			{
				requestBody += delimiter;
				requestBody += string.Format("redirect_uri={0}", Uri.EscapeDataString(oauthclient.RedirectURI));
			}

			requestBody += delimiter;

			// With a site realm set, client_id becomes "id@realm" before escaping. For example, id
			// "c1" with realm "r" is sent as "c1%40r".
			if (string.IsNullOrEmpty(oauthclient.SiteRealm))
				requestBody += string.Format("client_id={0}", Uri.EscapeDataString(oauthclient.ClientID));
			else
				requestBody += string.Format("client_id={0}", Uri.EscapeDataString(oauthclient.ClientID + "@" + oauthclient.SiteRealm));

			if (!string.IsNullOrEmpty(oauthclient.Resource))
			{
				requestBody += delimiter;
				requestBody += string.Format("resource={0}", Uri.EscapeDataString(oauthclient.Resource));
			}

			if (!string.IsNullOrEmpty(oauthclient.ClientSecret))
			{
				requestBody += delimiter;
				requestBody += string.Format("client_secret={0}", Uri.EscapeDataString(oauthclient.ClientSecret));
			}

			// PkceVerifier is set only by SendAuthenticationRequest when PKCE was used for this
			// login.
			if (oauthclient.PkceVerifier != null)
			{
				requestBody += delimiter;
				requestBody += string.Format("code_verifier={0}", oauthclient.PkceVerifier);
			}

			// Keep the client secret out of the log.
			var loggedRequestBody = requestBody;
			// The masking searches for the same escaped form that was appended to the body, so it
			// finds the secret.
			if (!string.IsNullOrEmpty(oauthclient.ClientSecret))
				loggedRequestBody = loggedRequestBody.Replace(string.Format("client_secret={0}", Uri.EscapeDataString(oauthclient.ClientSecret)), "client_secret=***");

			Helper.WriteToApplicationLog(string.Format("OAuth\n\nPOST request to \"{0}\":\n\n{1}\n", requestUri, loggedRequestBody), System.Diagnostics.EventLogEntryType.Information, oauthclient.FullLogging);

			// Turn the request body into request content
			var requestBodyStream = new MemoryStream(Encoding.UTF8.GetBytes(requestBody));

			// Request tokens.
			OAuthAccessTokenResponse responseObject = null;
			OAuthClient.MakeRequest<OAuthAccessTokenResponse>("POST", "application/x-www-form-urlencoded", requestUri, requestBodyStream, oauthclient.FullLogging, OAuthClient.GetAdditionalHttpHeaders(oauthclient.Configuration), out responseObject);

			idToken = responseObject.id_token;
			accessToken = responseObject.access_token;
			refreshToken = responseObject.refresh_token;
		}

		/// <summary>
		/// Get authorization code from the URI.
		/// </summary>
		/// <param name="uri">The URI to process.</param>
		/// <param name="lookInQuery">If set to true, looks for the code in the query part of the URI.</param>
		/// <param name="lookInFragment">If set to true, looks for the code in the fragment part of the URI.</param>
		/// <param name="authorizationCode">The authorization code.</param>
		private static void GetAuthorizationCodeFromUri(Uri uri, bool lookInQuery, bool lookInFragment, out string authorizationCode)
		{
			// ProcessErrorResponseFromAuthorizationServer always throws, so this method never
			// returns an empty code.
			authorizationCode = ExtractValueFromUri(uri, "code", lookInQuery, lookInFragment);
			if (string.IsNullOrEmpty(authorizationCode))
			{
				ProcessErrorResponseFromAuthorizationServer(uri, "No authorization code was found from the authorization server's response.");
			}
		}

		/// <summary>
		/// Extract addition parameters from the response URI
		/// </summary>
		/// <param name="uri">The URI to process.</param>
		/// <param name="requestedParameters">The list of requested extra parameters</param>
		/// <param name="lookInQuery">If set to true, looks for the code in the query part of the URI.</param>
		/// <param name="lookInFragment">If set to true, looks for the code in the fragment part of the URI.</param>
		/// <param name="additionalParameters">The requested parameters with their values.</param>
		private static void ExtractAdditionalParameteresFromUri(Uri uri, List<string> requestedParameters, bool lookInQuery, bool lookInFragment, out Dictionary<string, string> additionalParameters)
		{
			// A value that is not found is stored as an empty string. A duplicate name in
			// requestedParameters makes Add throw.
			Dictionary<string, string> param = new Dictionary<string, string>();

			foreach (string requestedParameter in requestedParameters)
			{
				param.Add(requestedParameter, ExtractValueFromUri(uri, requestedParameter, lookInQuery, lookInFragment));
			}

			additionalParameters = param;
		}

		/// <summary>
		/// Get OpenID Connect identity and OAuth access tokens from the URI.
		/// </summary>
		/// <param name="uri">The URI to process.</param>
		/// <param name="lookInQuery">If set to true, looks for the code in the query part of the URI.</param>
		/// <param name="lookInFragment">If set to true, looks for the code in the fragment part of the URI.</param>
		/// <param name="idToken">OpenID Connect identity token.</param>
		/// <param name="accessToken">OAuth 2.0 access token.</param>
		private static void GetTokensFromUri(Uri uri, bool lookInQuery, bool lookInFragment, out string idToken, out string accessToken)
		{
			// Only a missing id_token is treated as an error; an empty access token is accepted.
			idToken = ExtractValueFromUri(uri, "id_token", lookInQuery, lookInFragment);
			accessToken = ExtractValueFromUri(uri, "access_token", lookInQuery, lookInFragment);

			if (string.IsNullOrEmpty(idToken))
			{
				ProcessErrorResponseFromAuthorizationServer(uri, "No ID token was found from the authorization server's response.");
			}
		}

		/// <summary>
		/// Extract a specific value from the URI.
		/// </summary>
		/// <param name="uri">The URI to process.</param>
		/// <param name="keyName">The name of the key to look for.</param>
		/// <param name="lookInQuery">If set to true, looks for the code in the query part of the URI.</param>
		/// <param name="lookInFragment">If set to true, looks for the code in the fragment part of the URI.</param>
		/// <returns>The value or an empty string, if not found.</returns>
		private static string ExtractValueFromUri(Uri uri, string keyName, bool lookInQuery, bool lookInFragment)
		{
			// The key must follow a delimiter, and the first match wins. For example, with key
			// "code" and query "?xcode=1&code=a%2Bb", the result is "a+b". The lookup is
			// case-insensitive, and an empty value such as "code=&" gives "".
			var returnValue = "";

			// Look for the code from the query (?) and fragment (#) parts of the URI.
			string uriPart;
			string delimiter1;
			string delimiter2;

			if (lookInQuery && lookInFragment)
			{
				// For example, "?a=1" + "#b=2" gives "?a=1#b=2". Here '#' both starts a key and
				// ends a value.
				uriPart = uri.Query + uri.Fragment;
				delimiter1 = @"[\?\#\&]";
				delimiter2 = @"([^\&\#]+)";
			}
			else if (lookInQuery)
			{
				uriPart = uri.Query;
				delimiter1 = @"[\?\&]";
				delimiter2 = @"([^\&\#]+)";
			}
			else if (lookInFragment)
			{
				uriPart = uri.Fragment;
				// A fragment has a single leading '#', so only '&' ends a value here.
				delimiter1 = @"[\#\&]";
				delimiter2 = @"([^\&]+)";
			}
			else
			{
				throw new ArgumentException("You must specify either lookInQuery or lookInFragment.");
			}

			var regEx = delimiter1 + Regex.Escape(keyName) + Regex.Escape("=") + delimiter2;
			var match = Regex.Match(uriPart, regEx, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			if (match.Success)
			{
				// UrlDecode also turns '+' into a space.
				returnValue = HttpUtility.UrlDecode(match.Groups[1].Value);
			}

			return returnValue;
		}

		/// <summary>
		/// Validates the state parameter in the response URI from the authorization endpoint.
		/// </summary>
		/// <param name="uri">The response URI to process.</param>
		private void ValidateStateParameter(Uri uri)
		{
			// The state is searched in both query and fragment because the flows return it in
			// different parts.
			var responseStateParameterValue = ExtractValueFromUri(uri, "state", lookInQuery: true, lookInFragment: true);
			if (!string.IsNullOrEmpty(responseStateParameterValue))
			{
				// Specification http://tools.ietf.org/html/rfc6749#section-4.1.1
				// says that the : "...Return URI processes the request.
				// If valid and authorized, it will proceed to obtain an access token,
				// ... if the identifier matches the state value from the redirect URI,
				// the authorization server will process the request, otherwise no action is needed."

				// 1. Check if the state parameter in the response matches with the requested state.
				//    If not, throw an exception. 

				if (!responseStateParameterValue.Equals(State))
				{
					// The comparison is ordinal and case-sensitive, unlike the key lookup. State
					// is replaced on every request, so only the latest request's value is
					// accepted.
					throw new UnauthorizedAccessException("The state parameter in the response from the authorization server is not valid.");
				}
			}
			else
			{
				throw new UnauthorizedAccessException("The required state parameter is missing in the authorization server's response.");
			}
		}

		/// <summary>
		/// Process the error response from the authorization server.
		/// </summary>
		/// <param name="uri">The response URI to process.</param>
		/// <param name="genericErrorMessage">A generic error message.</param>
		private static void ProcessErrorResponseFromAuthorizationServer(Uri uri, string genericErrorMessage)
		{
			var errorValue = ExtractValueFromUri(uri, "error", lookInQuery: true, lookInFragment: true);
			var errorDescriptionValue = ExtractValueFromUri(uri, "error_description", lookInQuery: true, lookInFragment: true);

			if (!string.IsNullOrEmpty(errorValue) || !string.IsNullOrEmpty(errorDescriptionValue))
			{
				// ExtractValueFromUri returns "" rather than null, so Equals is safe here even
				// when only a description is present. Only login_required becomes the exception
				// that the navigation handlers turn into a re-login.
				if (errorValue.Equals("login_required", StringComparison.InvariantCultureIgnoreCase))
				{
					throw new LoginRequiredException(errorDescriptionValue);
				}
				else
				{
					throw new UnauthorizedAccessException(
						string.Format(
							"The authorization server returned an error:\n\n{0}\n\n{1}",
							errorValue,
							errorDescriptionValue));
				}
			}
			else
			{
				// Every path of this method throws.
				throw new UnauthorizedAccessException(genericErrorMessage);
			}
		}

		/// <summary>
		/// Occures as the form is being shown for the first time.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The event arguments.</param>
		private void AuthenticationForm_Load(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Occurs when the form has been shown.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The event arguments.</param>
		private void AuthenticationForm_Shown(object sender, EventArgs e)
		{


		}

		/// <summary>
		/// Sends the authentication request to the authorization endpoint.
		/// </summary>
		private void SendAuthenticationRequest()
		{

			// Which flow are we supposed to use?
			var flowType = OAuthClient.FlowType;

			// Build the authorization endpoint URI.
			var uri = OAuthClient.AuthorizationEndpoint;

			// Will the response_mode be "query"?
			// If it will, we should use query; otherwise (for example in the implicit and hybrid flow)
			// the uri is going to contain a fragment and we should use that.
			var delimiter = "?";
			// An endpoint that already has a query gets its parameters appended with '&'.
			if (uri.Contains("?"))
				delimiter = "&";

			// Choose the response type based on the flow type.
			var responseType = "unknown";
			var fragmentIsUsed = false;
			var addPkce = false;
			switch (flowType)
			{
				case "AuthorizationCodeFlow":
					responseType = "code";
					fragmentIsUsed = false;
					if (OAuthClient.UsePkceWithAuthorizationCode)
						addPkce = true;
					break;

				case "ImplicitFlow":
					responseType = "id_token token";
					fragmentIsUsed = true;
					break;

				case "HybridFlow":
					responseType = "code id_token token";
					fragmentIsUsed = true;
					break;

				default:
					throw new ApplicationException(string.Format("The authorization flow type \"{0}\" is not supported.", flowType));
			}

			//Check if responseType is overriden in the config
			if (!string.IsNullOrEmpty(OAuthClient.ResponseTypeOverride))
				responseType = OAuthClient.ResponseTypeOverride;

			// Response type
			uri += delimiter;
			uri += string.Format("response_type={0}", Uri.EscapeDataString(responseType));
			// Every parameter after the first uses '&'.
			delimiter = "&";

			// Client ID
			uri += delimiter;
			uri += string.Format("client_id={0}", Uri.EscapeDataString(OAuthClient.ClientID));

			// Redirect URI
			if (!string.IsNullOrEmpty(OAuthClient.RedirectURI))
			{
				uri += delimiter;
				uri += string.Format("redirect_uri={0}", Uri.EscapeDataString(OAuthClient.RedirectURI));
			}

			// Scope
			if (!string.IsNullOrEmpty(OAuthClient.Scope))
			{
				uri += delimiter;
				uri += string.Format("scope={0}", Uri.EscapeDataString(OAuthClient.Scope));
			}

			// Resource
			if (!string.IsNullOrEmpty(OAuthClient.Resource))
			{
				uri += delimiter;
				uri += string.Format("resource={0}", Uri.EscapeDataString(OAuthClient.Resource));
			}

			// State
			uri += delimiter;
			// A new state is generated for each request, including a re-login, so the response to
			// an earlier request then fails validation.
			State = OAuthHelper.CalculateStateParameter();
			uri += string.Format("state={0}", Uri.EscapeDataString(State));

			// A cryptographically random string (Nonce) is used to associate a
			// client session with an ID token and to mitigate replay attacks.
			// The Nonce is passed through the request and will be included in the
			// resulting ID token as a claim. The Web app can then verify the value
			// of the Nonce to validate that it matches the value it placed in the request.
			// More info: http://msdn.microsoft.com/en-us/library/azure/dn645542.aspx
			if (fragmentIsUsed)
			{
				// A nonce is added only for the fragment flows, which return an ID token directly
				// from the authorization endpoint.
				uri += delimiter;
				Nonce = OAuthHelper.CalculateStateParameter();
				uri += string.Format("nonce={0}", Uri.EscapeDataString(Nonce));
			}

			// Clear the cookies of the configured domains for an electronic signature
			if (!string.IsNullOrEmpty(OAuthClient.ClearCookiesFromFollowingDomains) && OAuthClient.ElectronicSignature)
			{
				// Cookies are cleared before navigating, and only for electronic signatures.
				Helper.ClearCookiesUnderGivenDomain(OAuthClient.ClearCookiesFromFollowingDomains);
			}

			// Domain hint
			if (!string.IsNullOrEmpty(OAuthClient.DomainHint))
			{
				uri += delimiter;
				uri += string.Format("domain_hint={0}", Uri.EscapeDataString(OAuthClient.DomainHint));
			}

			if (addPkce)
			{
				// Get a new pkce verifier
				string pkceVerifier;
				string pkceCodeChallange;
				string pkceMethod;

				// A new challenge and verifier are made per request. The verifier is kept on
				// OAuthClient so MakeTokenRequest can send it as code_verifier.
				OAuthHelper.CalculatePkce(out pkceCodeChallange, out pkceMethod, out pkceVerifier);

				uri += delimiter;
				uri += string.Format("code_challenge={0}", pkceCodeChallange);
				uri += delimiter;
				uri += string.Format("code_challenge_method={0}", pkceMethod);

				OAuthClient.PkceVerifier = pkceVerifier;
			}
			// Prompt precedence is: electronic signature, admin consent, LogInAs, silent login,
			// then current Windows user. At most one prompt is added. The prompt strings are
			// appended as they are, so each must already be an encoded "name=value" pair.
			if (OAuthClient.ElectronicSignature)
			{
				// In this situaiton, normally, client has already obtined valid token(s). This is not initial login.
				uri += delimiter;
				uri += OAuthClient.PromptLoginParameter;

				// Login hint, either configured or composed from the caller supplied credentials
				var supportsLoginHint = bool.Parse(OAuthClient.Configuration.GetValueOrDefault("SupportsLoginHint", "true").ToLowerInvariant());
				var loginHint = OAuthClient.Configuration.GetValueOrDefault("M-Files::LoginHint", "");
				// A configured hint wins. Otherwise the caller's user name is used, with "@domain"
				// appended when a domain is given; for example, "u1" and "d1" give "u1@d1".
				if (string.IsNullOrEmpty(loginHint))
				{
					var domain = OAuthClient.CallerSuppliedCredentials.GetValueOrDefault("Domain", "");
					var userName = OAuthClient.CallerSuppliedCredentials.GetValueOrDefault("UserName", "");
					if (!string.IsNullOrEmpty(userName))
					{
						loginHint = userName;
						if (!string.IsNullOrEmpty(domain))
							loginHint = loginHint + "@" + domain;
					}
				}

				if (supportsLoginHint && !string.IsNullOrEmpty(loginHint))
				{
					uri += delimiter;
					uri += string.Format("login_hint={0}", Uri.EscapeDataString(loginHint));
				}
			}
			else if (OAuthClient.AdminConsent)
			{
				uri += delimiter;
				uri += OAuthClient.PromptAdminConsentParameter;
			}
			else if (OAuthClient.LogInAs)
			{
				uri += delimiter;
				uri += OAuthClient.PromptLogInAsParameter;
			}
			else if (OAuthClient.SilentLogin)
			{
				uri += delimiter;
				uri += OAuthClient.PromptNoneParameter;
			}
			else if (OAuthClient.SupportsCurrentWindowsUserAuthentication)
			{
				if (OAuthClient.CurrentWindowsUser)
				{
					uri += delimiter;
					uri += OAuthClient.PromptNoneParameter;
				}
				else
				{
					uri += delimiter;
					uri += OAuthClient.PromptLogInAsParameter;
				}
			}

			// Write the authorization request to the Windows Event Log.
			Helper.WriteToApplicationLog(string.Format("OAuth\n\nAuthentication request URI:\n\n{0}", uri), System.Diagnostics.EventLogEntryType.Information, this.OAuthClient.FullLogging);

			// Navigate to the authentication URI.
			webBrowser.Navigate(uri);

		}

		/// <summary>
		/// Occurs before the form is closed.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The event arguments.</param>
		private void AuthenticationForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			try
			{
				// The login counts as cancelled only when no error was recorded and no code or
				// token was produced.
				if (string.IsNullOrEmpty(ErrorMessage))
					if (string.IsNullOrEmpty(AccessToken))
						if (string.IsNullOrEmpty(RefreshToken))
							if (string.IsNullOrEmpty(IdToken))
								if (string.IsNullOrEmpty(AuthorizationCode))
									CancelledByUser = true;
			}
			catch (Exception err)
			{
				var message = "OAuth\n\nAuthenticationForm_FormClosing failed:\n\n" + err;
				Helper.WriteToApplicationLog(message, System.Diagnostics.EventLogEntryType.Warning, OAuthClient.FullLogging);

				// Show message to user if that's what the caller wants.
				if (OAuthClient.ShowErrorsToUser)
					MessageBox.Show(message, "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

				// Rethrow.
				throw;
			}
		}


	}
}
