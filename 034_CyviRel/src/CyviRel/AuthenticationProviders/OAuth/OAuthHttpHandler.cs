/*
 * Serves the OAuth authorization-code flow as an ASP.NET handler, choosing an action by the
 * X-Action header or by the last URL path segment. Login builds the authorization URL, stores a
 * random state (plus redirect and e-signature data) in session, and redirects to the authorization
 * server. The read, esign and repositorylogin segments check that state, exchange the code at the
 * token endpoint, and either authenticate through IServerCommunication or hand the token to the
 * opener window. Login must run first in the same session, because read fails without the stored
 * state. Bearer-token verification caches its result in the ASP.NET cache under an encrypted form
 * of the Authorization header.
 */
using CyviRel.AuthenticationProviders.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;

namespace CyviRel.AuthenticationProviders.OAuth
{
	/// <summary>
	///     Handles requests received from M-Files Web Access
	///     and Server.
	/// </summary>
	internal class OAuthHttpHandler : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
	{
		public OAuthHttpHandler( string endpoint, IStringDictionary configuration, IServerCommunication server )
		{
			// This is the default redirect URI whenever neither RedirectURIForWeb nor RedirectURI
			// is configured, so the authorization server returns to the read segment.
			Endpoint = endpoint + "/read";
			Configuration = configuration;
			ServerCommunication = server;
			// Kept as text and parsed with TryParse in PostVerificationRequest, so a value that is
			// not a boolean turns caching off.
			StoreAuthorizationToCache = configuration.GetValueOrDefault( "StoreAuthorizationToCache", "true" );
			// bool.Parse throws a FormatException for anything other than true or false, so a bad
			// EnableLogging value makes construction fail.
			FullLogging = bool.Parse( configuration.GetValueOrDefault( "EnableLogging", "false" ).ToLowerInvariant() );
		}

		public bool FullLogging { get; protected set; }
		public string Endpoint { get; protected set; }
		public IStringDictionary Configuration { get; protected set; }
		public IServerCommunication ServerCommunication { get; protected set; }
		public string StoreAuthorizationToCache { get; set; }

		public bool IsReusable
		{
			// ASP.NET does not hand this instance to another request.
			get { return false; }
		}

		public void ProcessRequest( HttpContext context )
		{
			// A non-blank X-Action other than "verifytoken" matches no branch, so the request gets
			// no action and no error.
			if ( context.Request.Headers[ "X-Action" ] != null && context.Request.Headers[ "X-Action" ].Trim().Length > 0 )
			{
				if ( context.Request.Headers[ "X-Action" ].ToLower().Trim() == "verifytoken" )
				{
					// Client requests token verification and authentication
					PostVerificationRequest( context );
				}
			}
			else
			{
				// For a path such as "/authentication/CyviRel.AuthenticationProviders.OAuth/login"
				// this yields "login". A trailing slash yields an empty segment, which reaches the
				// NotImplementedException.
				var lastSegment = context.Request.Url.AbsolutePath.Split( '/' ).Last();
				if ( lastSegment.Equals( "readtoken", StringComparison.InvariantCultureIgnoreCase ) )
					PostVerificationRequest( context );
				else if ( lastSegment.Equals( "login", StringComparison.InvariantCultureIgnoreCase ) )
					PostAuthenticationRequest( context, false );
				else if ( lastSegment.Equals( "read", StringComparison.InvariantCultureIgnoreCase ) )
					ReadAuthenticationRequest( context, lastSegment );
				else if ( lastSegment.Equals( "logout", StringComparison.InvariantCultureIgnoreCase ) )
					PostLogoutRequest( context );
				else if ( lastSegment.Equals( "mobile", StringComparison.InvariantCultureIgnoreCase ) )
					PostRedirectRequest( context );
				else if ( lastSegment.Equals( "esignsso", System.StringComparison.InvariantCultureIgnoreCase ) )
					PostAuthenticationRequest( context, true );
				else if ( lastSegment.Equals( "esign", System.StringComparison.InvariantCultureIgnoreCase )
					|| lastSegment.Equals( "repositorylogin", System.StringComparison.InvariantCultureIgnoreCase ) )
					ReadAuthenticationRequest( context, lastSegment );
				else
					throw new NotImplementedException( string.Format( "The endpoint \"{0}\" is not supported.", lastSegment ) );
			}
		}

		/// <summary>
		///     Handles a POST request to the Login URL.
		///     User needs to be redirected to load the login screen.
		/// </summary>
		/// <param name="context">Current HTTP context.</param>
		/// <param name="electronicSignature">Electronic signature login.</param>
		public void PostAuthenticationRequest( HttpContext context, bool electronicSignature )
		{
			// Cache the redirect target of login to M-Files
			CacheRedirectTarget( context );

			var authEndpoint = Configuration.GetValue( "AuthorizationEndpoint" );
			var separator = "?";
			if ( authEndpoint.Contains( "?" ) )
				separator = "&";

			var flowType = Configuration.GetValueOrDefault( "FlowType", "AuthorizationCodeFlow" );
			var responseType = "unknown";

			if ( flowType == "AuthorizationCodeFlow" )
				responseType = "code";
			else
				throw new System.ApplicationException( string.Format( "The authorization flow type \"{0}\" is not supported.", flowType ) );

			authEndpoint += separator;
			authEndpoint += string.Format( "response_type={0}", Uri.EscapeDataString( responseType ) );

			separator =  "&";
			authEndpoint += separator;
			// The redirect_uri built here must match the one ReadAuthenticationRequest later sends
			// to the token endpoint. That method uses the same configuration fallbacks and the
			// same esign rewrite.
			var clientId = Configuration.GetValueOrDefault( "ClientIDForWeb", Configuration.GetValue( "ClientID" ) );
			authEndpoint += string.Format( "client_id={0}", Uri.EscapeDataString( clientId ) );

			var redirect = Configuration.GetValueOrDefault( "RedirectURIForWeb", Configuration.GetValueOrDefault( "RedirectURI", Endpoint ) );
			if ( electronicSignature )
			{
				// Strips the five characters "/read" so the e-signature response reaches the esign
				// segment and ReadToken.
				if ( redirect.EndsWith( "/read", System.StringComparison.InvariantCultureIgnoreCase ) )
					redirect = redirect.Substring( 0, redirect.Length - 5 ) + "/esign";

				// Saved so ReadToken can require and then clear it. A missing value there raises
				// an ApplicationException.
				context.Session[ "m-files_electronic_signature_params" ] = context.Request.QueryString.ToString();
			}

			redirect =  Uri.EscapeDataString( redirect );
			
			authEndpoint += separator;
			authEndpoint += string.Format( "redirect_uri={0}", redirect );

			if ( ! string.IsNullOrEmpty( Configuration.GetValueOrDefault( "Scope", "" ) ) )
			{
				authEndpoint += separator;
				authEndpoint += string.Format( "scope={0}", Uri.EscapeDataString( Configuration.GetValue( "Scope" ) ) );
			}

			if ( ! string.IsNullOrEmpty( Configuration.GetValueOrDefault( "Resource", "" ) ) )
			{
				authEndpoint += separator;
				authEndpoint += string.Format( "resource={0}", Uri.EscapeDataString( Configuration.GetValue( "Resource" ) ) );
			}

			authEndpoint += separator;
			// The session copy is what ReadAuthenticationRequest compares against. It is digits
			// only, so it is appended without escaping.
			var stateParam = OAuthHelper.CalculateStateParameter();
			context.Session[ "OAuth::state" ] = stateParam;
			authEndpoint += string.Format("state={0}", stateParam);

			var forceUserSelection = Configuration.GetValueOrDefault( "AuthenticationPurpose", "" ).Equals( "LogInAs" );
			var adminConsent = Configuration.GetValueOrDefault( "AuthenticationPurpose", "" ).Equals( "AdminConsent" );
			var silentLogin = Configuration.GetValueOrDefault( "AuthenticationPurpose", "" ).Equals( "SilentLogin" );
			// This flag is set by ReadAuthenticationRequest after a failed token request and is
			// consumed here, so it forces a fresh login for just one attempt.
			var promptLoginRetry = context.Session[ "OAuth::promptlogin" ] != null;
			context.Session[ "OAuth::promptlogin" ] = null;

			// At most one prompt parameter is added, chosen in this order: e-signature, retry
			// after token failure, admin consent, log in as, silent login.
			if ( electronicSignature )
			{
				authEndpoint += separator;
				authEndpoint += Configuration.GetValueOrDefault( "PromptLoginParameter", "prompt=login" );
				// bool.Parse throws if SupportsLoginHint holds a non-boolean value.
				var hintSupported = bool.Parse( Configuration.GetValueOrDefault( "SupportsLoginHint", "true" ).ToLowerInvariant() );
				var loginHintFromUrl = context.Request.QueryString[ "LoginHint" ];
				// Without LoginHint the hint is built from UserName and Domain, so UserName=user
				// and Domain=corp give "user@corp". A Domain with no UserName adds no hint.
				if ( string.IsNullOrEmpty( loginHintFromUrl ) )
				{
					// Read the user name from additional parameters
					var domain = context.Request.QueryString[ "Domain" ];
					var username = context.Request.QueryString[ "UserName" ];
					if ( ! string.IsNullOrEmpty( username ) )
					{
						loginHintFromUrl = username;
						if ( ! string.IsNullOrEmpty( domain ) )
							loginHintFromUrl = loginHintFromUrl + "@" + domain;
					}
				}
				if ( hintSupported && ! string.IsNullOrEmpty( loginHintFromUrl ) )
				{
					authEndpoint += separator;
					authEndpoint += string.Format( "login_hint={0}", Uri.EscapeDataString( loginHintFromUrl ) );
				}
			}
			else if ( promptLoginRetry )
			{
				authEndpoint += separator;
				authEndpoint += "prompt=login";
			}
			else if ( adminConsent )
			{
				Helper.WriteToApplicationLog( "Requesting admin consent with a parameter in authorization request is not supported with Azure v2.0 endpoints. Please contact M-Files Support to ensure that this functionality keeps working in the future.", System.Diagnostics.EventLogEntryType.Warning, FullLogging );
				authEndpoint += separator;
				authEndpoint += Configuration.GetValueOrDefault( "PromptAdminConsentParameter", "prompt=admin_consent" );
			}
			else if ( forceUserSelection )
			{
				authEndpoint += separator;
				authEndpoint += Configuration.GetValueOrDefault( "PromptLogInAsParameter", "prompt=select_account" );
			}
			else if ( silentLogin )
			{
				authEndpoint += separator;
				authEndpoint += Configuration.GetValueOrDefault("PromptNoneParameter", "prompt=none");
			}

			// The logged URI includes the state value and is written only as FullLogging permits.
			Helper.WriteToApplicationLog( string.Format( "OAuth\n\nAuthentication request URI:\n\n{0}", authEndpoint ), System.Diagnostics.EventLogEntryType.Information, FullLogging );

			context.Response.Redirect( authEndpoint );
		}

		private void CacheRedirectTarget( HttpContext context )
		{
			// The value of the redirect target may be "eyJ1cmwiOiIvcGFnZXMvaG9tZUV4cC5hc3B4In0%3D"
			try
			{
				// The value is base64 of text like "url=/x&v=y", which becomes "/x#y" after the
				// replacements. Invalid base64 throws into the empty catch, which leaves any
				// earlier RedirectTarget in session unchanged.
				var encodedRedirect = context.Request[ "redirect" ];
				var redirectData = "";
				if ( ! string.IsNullOrEmpty( encodedRedirect ) )
					redirectData = Encoding.UTF8.GetString( Convert.FromBase64String( encodedRedirect ) ).Replace( "url=", "" ).Replace( "&v=", "#" );

				// Only relative targets are kept. Anything else is replaced by an empty string,
				// which ReadAuthenticationRequest later turns into Default.aspx.
				if ( ! IsLocalRedirectTarget( redirectData ) )
					redirectData = "";

				context.Session[ "RedirectTarget" ] = redirectData;
			}
			catch { }
		}

		/// <summary>
		/// Returns true for empty input. Otherwise control characters are dropped, the text is
		/// trimmed and backslashes become slashes, so "\\host\p" turns into "//host/p" and is
		/// rejected along with anything that parses as an absolute URI.
		/// </summary>
		private static bool IsLocalRedirectTarget( string target )
		{
			if ( string.IsNullOrEmpty( target ) )
				return true;
			var normalized = new string( target.Where( c => ! char.IsControl( c ) ).ToArray() ).Trim().Replace( '\\', '/' );
			if ( normalized.StartsWith( "//" ) )
				return false;
			Uri absolute;
			return ! Uri.TryCreate( normalized, UriKind.Absolute, out absolute );
		}

		public void ReadAuthenticationRequest( HttpContext context, string lastSegment )
		{
			var requestUrl = new Uri( context.Request.Url.ToString() );
			var sessionState = string.Empty;

			// No state in session means login never ran in this session or the session expired,
			// and that is reported as a TimeoutException.
			if ( context.Session[ "OAuth::state" ] != null )
				sessionState = context.Session[ "OAuth::state" ].ToString();
			else
				throw new TimeoutException();

			Helper.WriteToApplicationLog( string.Format( "OAuth\n\nReceived the following response from the authorization server:\n\n{0}",
				requestUrl ), System.Diagnostics.EventLogEntryType.Information, FullLogging );

			// Verify state parameter
			var stateMatch = Regex.Match( requestUrl.Query, @"[\?\&]state=([^\&\#]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase );
			// The raw captured value is compared with ordinal equality. This works without
			// unescaping because the state is only digits.
			if ( stateMatch.Success )
			{
				if ( ! stateMatch.Groups[ 1 ].Value.Equals( sessionState ) )
					throw new UnauthorizedAccessException( "Invalid state parameter." );
			}
			else
				throw new UnauthorizedAccessException( "The required state parameter is missing.");

			var codeParameter = "";
			var codeMatch = Regex.Match( requestUrl.Query, @"[\?\&]code=([^\&\#]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase );
			// A response without a code, such as an error response, matches nothing, and the
			// method returns without writing anything.
			if ( codeMatch.Success )
			{
				// If clients do need authorization code only, no access token.
				// Then serverCommunication class checks login information based on authorization code.
				var authData = new StringDictionary();
				// The code is unescaped once for AuthData and escaped again when it goes into the
				// form body below.
				var code = Uri.UnescapeDataString( codeMatch.Groups[ 1 ].Value );
				authData.Add( "AuthorizationToken", code );

				// No need to request token, authorization code is there.
				string authorizationOnly = Configuration.GetValueOrDefault( "AuthorizationOnly", "false" );
				bool authorization = false;

				// Request code only when authorizationOnly is true
				if ( bool.TryParse( authorizationOnly, out authorization ) && authorization )
				{
					ServerCommunication.Authenticate( context, authData, "", "Default.aspx" );
					return;
				}					

				codeParameter = Uri.EscapeDataString( code );	
				
				var tokenEndpoint = Configuration.GetValue( "TokenEndpoint" );
				var requestData = "";
				var separator = "&";

				// Note that the order of the parameters is fixed, because O365 server in the cloud does naive match on 'code' parameter being the second one.
				requestData += string.Format( "grant_type={0}", Uri.EscapeDataString( Configuration.GetValueOrDefault( "GrantType", "authorization_code" ) ) );
				requestData += separator;
				requestData += string.Format( "code={0}", codeParameter );

				requestData += separator;
				var redirect = Configuration.GetValueOrDefault( "RedirectURIForWeb", Configuration.GetValueOrDefault( "RedirectURI", Endpoint ) );
				// This repeats the esign rewrite from PostAuthenticationRequest, so redirect_uri
				// equals the value sent with the authorization request.
				if ( lastSegment.Equals( "esign", System.StringComparison.InvariantCultureIgnoreCase )
					&& redirect.EndsWith( "/read", System.StringComparison.InvariantCultureIgnoreCase ) )
					redirect = redirect.Substring( 0, redirect.Length - 5 ) + "/esign";

				requestData += string.Format( "redirect_uri={0}", Uri.EscapeDataString( redirect ) );

				requestData += separator;
				var clientId = Configuration.GetValueOrDefault( "ClientIDForWeb", "" );
				if ( string.IsNullOrEmpty( clientId ) )
					clientId = Configuration.GetValue( "ClientID" );

				// With SiteRealm set the client_id becomes "clientId@realm", escaped as one value.
				if ( string.IsNullOrEmpty( Configuration.GetValueOrDefault( "SiteRealm", "" ) ) )
				{
					requestData += string.Format( "client_id={0}", Uri.EscapeDataString( clientId ) );
				}
				else
				{
					requestData += string.Format( "client_id={0}", Uri.EscapeDataString( clientId + "@" + Configuration.GetValueOrDefault( "SiteRealm", "" ) ) );
				}

				var resource = Configuration.GetValueOrDefault( "ResourceForWeb", Configuration.GetValueOrDefault( "Resource", "" ) );
				if ( ! string.IsNullOrEmpty( resource ) )
				{
					requestData += separator;
					requestData += string.Format( "resource={0}", Uri.EscapeDataString( resource ) );
				}
				
				var clientSecret = Configuration.GetValueOrDefault( "ClientSecretForWeb", Configuration.GetValueOrDefault( "ClientSecret", "" ) );
				if ( ! string.IsNullOrEmpty( clientSecret ) )
				{
					requestData += separator;
					requestData += string.Format( "client_secret={0}", Uri.EscapeDataString( clientSecret ) );
				}

				// The secret is masked by matching its escaped form, the exact text appended
				// above.
				var loggedRequestData = requestData;
				if ( ! string.IsNullOrEmpty( clientSecret ) )
					loggedRequestData = requestData.Replace( "client_secret=" + Uri.EscapeDataString( clientSecret ), "client_secret=***" );

				Helper.WriteToApplicationLog( string.Format( "OAuth\n\nPOST request to \"{0}\":\n\n{1}\n", tokenEndpoint, loggedRequestData ), System.Diagnostics.EventLogEntryType.Information, FullLogging );

				var ms = new MemoryStream( Encoding.UTF8.GetBytes( requestData ) );
				OAuthAccessTokenResponse response = null;

				try
				{
					// This returns the parsed token response through the out parameter. Any
					// exception from it leads to the retry handling below.
					OAuthClient.MakeRequest( "POST", "application/x-www-form-urlencoded", tokenEndpoint, ms, FullLogging, OAuthClient.GetAdditionalHttpHeaders( Configuration ), out response );
				}
				catch ( Exception ex )
				{
					Helper.WriteToApplicationLog( "OAuth\n\n" + string.Format( "Redirect user to login again with 'prompt=login' due to requesting and an access token failed:\n\n {0}", ex ), System.Diagnostics.EventLogEntryType.Warning, FullLogging );
					// The first failure in a session marks retrydone and redirects to login with a
					// forced prompt. A failure while retrydone is "true" clears the mark and
					// rethrows to the caller.
					if ( context.Session[ "OAuth::retrydone" ] != null )
					{
						if ( context.Session[ "OAuth::retrydone" ].ToString().Equals( "true" ) )
						{
							context.Session[ "OAuth::retrydone" ] = null;
							throw;
						}
					}
					else
					{
						context.Session[ "OAuth::retrydone" ] = "true";
					}

					var redirectUrl = context.Request.Url.Scheme + "://" + context.Request.Url.Host
						+ "/authentication/CyviRel.AuthenticationProviders.OAuth/login";

					// Force a fresh login on the subsequent attempt
					// with the prompt=login parameter.
					context.Session[ "OAuth::promptlogin" ] = "true";

					// Response.Redirect with a single argument ends the response in ASP.NET by
					// throwing ThreadAbortException. Because of that, the lines after the catch do
					// not run with a null response.
					context.Response.Redirect( redirectUrl );
				}

				// The access token, also id token if available
				var accessToken = response.access_token;
				var refreshToken = response.refresh_token;
				var idToken = response.id_token;

				// bool.Parse throws for a non-boolean UseIdTokenAsAccessToken value.
				if ( bool.Parse( Configuration.GetValueOrDefault( "UseIdTokenAsAccessToken", "false" ).ToLowerInvariant() ) )
				{
					// Use id token as access token.
					authData.Add( "Token", idToken );
				}
				else
				{
					authData.Add( "Token", accessToken );
				}
				
				authData.Add( "IdToken", idToken );
				authData.Add( "RefreshToken", refreshToken );

				// Return the call, no need to authenticate with m-files
				if ( lastSegment.Equals( "esign", System.StringComparison.InvariantCultureIgnoreCase )
					|| lastSegment.Equals( "repositorylogin", System.StringComparison.InvariantCultureIgnoreCase ) )
				{
					ReadToken( context, authData, lastSegment );
					return;
				}

				// This is the relative target stored by CacheRedirectTarget during login. A null
				// or empty value falls back to Default.aspx.
				var redirectTarget = ( string ) context.Session[ "RedirectTarget" ];

				if ( redirectTarget == string.Empty || redirectTarget == null )
				{
					redirectTarget = "Default.aspx";
				}

				ServerCommunication.Authenticate( context, authData, "", redirectTarget );
			}
		}

		/// <summary>
		///     Handles a POST request to the Logout URL.
		/// </summary>
		/// <param name="context">Current HTTP context.</param>
		public void PostLogoutRequest( HttpContext context )
		{
			// Without LogoutEndpoint only the local session is ended.
			var logoutEndpoint = Configuration.GetValueOrDefault( "LogoutEndpoint", null );
			if ( ! string.IsNullOrEmpty( logoutEndpoint ) )
			{
				// Optional, redirect to the logout endpoint of the authorization server.
				var logoutUrl = logoutEndpoint;

				var tokenString = context.Request.QueryString[ "token" ];
				if ( ! string.IsNullOrEmpty( tokenString ) )
				{
					var idpHint = "id_token_hint=" + HttpUtility.UrlEncode( tokenString );
					var uriB = new UriBuilder( logoutUrl );
					if ( uriB.Query != null && uriB.Query.Length > 1 )
						uriB.Query = uriB.Query.Substring( 1 ) + "&" + idpHint;
					else
						uriB.Query = idpHint;
					logoutUrl = uriB.Uri.ToString();
				}

				// Client can choose to set the post_logout_redirect_uri to any absolute URL allowable
				// by the authorization server (e.g. The server might restrict redirects to well-known URIs
				// such as https:// and well-known custom application schemes (e.g. msauth://com.yourcompany.app).
				var logoutRedirectUri = Configuration.GetValueOrDefault( "PostLogoutRedirectUri", "" );
				if ( ! string.IsNullOrEmpty(logoutRedirectUri) )
				{
					var postLogoutRedirectIdpHint = "post_logout_redirect_uri=" + HttpUtility.UrlEncode( logoutRedirectUri );
					var uriB = new UriBuilder( logoutUrl );
					if ( uriB.Query != null && uriB.Query.Length > 1 )
						uriB.Query = uriB.Query.Substring( 1 ) + "&" + postLogoutRedirectIdpHint;
					else
						uriB.Query = postLogoutRedirectIdpHint;
					logoutUrl = uriB.Uri.ToString();
				}

				Helper.WriteToApplicationLog( string.Format( "OAuth\n\nLogout request URI:\n\n{0}", logoutUrl ), System.Diagnostics.EventLogEntryType.Information, FullLogging );

				// Passing false keeps the response open, so the session cleanup below still runs
				// after the redirect is queued.
				context.Response.Redirect( logoutUrl, false );
			}

			// Abandon HTTP Session
			context.Session.Clear();
			context.Session.Abandon();

			// This overwrites the session cookie with an empty value, so the browser stops sending
			// the abandoned session ID.
			HttpContext.Current.Response.Cookies.Add( new HttpCookie( "ASP.NET_SessionId", "" ) );
		}
		/// <summary>
		///     Handle redirect for reverse proxy
		/// </summary>
		/// <param name="context">Current HTTP context.</param>
		public void PostRedirectRequest( HttpContext context )
		{
			// Get raw Url and parse it
			var rawUrl = context.Request.RawUrl;
			// The query is kept together with its '?'. A raw URL without '?' makes IndexOf return
			// -1, and Substring then throws.
			var splitIndex = rawUrl.IndexOf( "?" );
			var postRedirectQS = rawUrl.Substring( splitIndex );
			//Close this browser and go back to the client
			var callback = "m-files://OAuthRedirect" + postRedirectQS;

			// Pass the query string back to the client application.
			context.Response.Redirect( callback );
		}

		/// <summary>
		/// This writes an HTML page for a popup that sets the token and refresh token on the opener
		/// window, calls the opener's closeDialog, and closes itself. If the opener is missing or
		/// its script fails, the catch still closes the window.
		/// </summary>
		private void ReadToken( HttpContext context, StringDictionary authData, string lastSegment )
		{
			try
			{
				// read token
				var tokenJs = string.Empty;
				var refreshTokenJs = "window.opener.refreshToken ='";
				if ( lastSegment.Equals( "esign", System.StringComparison.InvariantCultureIgnoreCase ) )
				{
					// The e-signature parameters saved during login are required here and then
					// cleared, so each e-signature login can complete only once.
					var eSigParams = ( string ) context.Session[ "m-files_electronic_signature_params" ];
					tokenJs = "window.opener.eSignAuthToken='";
					if ( string.IsNullOrEmpty( eSigParams ) )
						throw new ApplicationException( "The electronic signature parameters are not valid." );

					context.Session[ "m-files_electronic_signature_params" ] = null;
				}
				else
				{
					tokenJs = "window.opener.externalLoginToken ='";
				}
				string windowScript = @"<!DOCTYPE html>
						<html>
							<head></head>
							<body>
								<script type=""text/javascript"">

									try {

										" + tokenJs + authData[ "Token" ] + @"';
										" + refreshTokenJs + authData[ "RefreshToken" ] + @"';
										window.opener.closeDialog();

									} catch( err ) { window.close(); }

									window.close();

								</script>
							</body>
						</html>";

				context.Response.Output.Write( windowScript );
			}
			catch ( Exception )
			{
				throw;
			}
		}

		private void PostVerificationRequest( HttpContext context )
		{
			var authHeader = context.Request.Headers[ "Authorization" ];  // Get the Authorization header
			// The encrypted header is the cache key. Encrypt is deterministic, so the same header
			// always maps to the same entry.
			var encryptedKey = authHeader != null ? Encrypt( authHeader ) : null;  // Encrypt it because MVWA does not allow spaces in key
			ConcurrentDictionary<string, string> cachedVal = encryptedKey != null ? ( ConcurrentDictionary<string, string> ) context.Cache[ encryptedKey ] : null;

			// On a cache hit the stored values are replayed into Authenticate, and the header is
			// not parsed again.
			if ( cachedVal != null )
			{
				var authData = new StringDictionary();
				foreach ( var entry in cachedVal ) authData.Add( entry.Key, entry.Value );
				ServerCommunication.Authenticate( context, authData, "" );
			}
			else
			{
				context.Request.Headers.Remove( "Authorization" );  // We don't need this anymore (for security reasons).

				if ( authHeader != null )
				{
					var token = "";
					// Only the case-insensitive "Bearer " scheme is accepted, and its 7 characters
					// are stripped, so "Bearer abc" gives "abc". Any other header leaves the token
					// empty and does nothing.
					if ( authHeader.StartsWith( "Bearer ", StringComparison.InvariantCultureIgnoreCase ) )
						token = authHeader.Substring( 7 );

					if ( token.Length > 0 )
					{
						var authData = new StringDictionary();
						authData.Add( "Token", token );
						// Caching happens only after Authenticate returns, so a call that throws
						// leaves nothing cached.
						ServerCommunication.Authenticate( context, authData, "" );

						// Cache the authentication data for better performance on subsequent repititions.
						var concurrencyLevel = Environment.ProcessorCount * 2;
						var concurrentCapacity = 101;
						bool useCache = false;
						bool.TryParse( StoreAuthorizationToCache, out useCache );

						if ( useCache )
						{
							var concurrentDict = new ConcurrentDictionary<string, string>( concurrencyLevel, concurrentCapacity );
							concurrentDict.TryAdd( "Token", token );
							// The two-argument Insert sets no expiration, so the entry stays until
							// the cache evicts it.
							context.Cache.Insert( encryptedKey, concurrentDict );
						}
					}
				}
			}
		}

		/// <summary>
		/// With a fixed password, salt, IV and iteration count, the same input always gives the
		/// same Base64 ciphertext. PasswordDeriveBytes with SHA1 supplies 32 key bytes for 256-bit
		/// Rijndael in CBC mode.
		/// </summary>
		public static string Encrypt( string plainText )
		{
			var password = "PLACEHOLDER_PASSWORD";
			var salt = "PLACEHOLDER_SALT";
			var hash = "SHA1";
			var init = "PLACEHOLDER_IV16";
			var iterations = 2;
			var keySize = 256;

			// The IV must be 16 bytes, matching Rijndael's default 128-bit block size.
			var initVectorBytes = Encoding.ASCII.GetBytes( init );
			var saltValueBytes = Encoding.ASCII.GetBytes( salt );
			var plainTextBytes = Encoding.UTF8.GetBytes( plainText );
			var derivedPassword = new PasswordDeriveBytes( password, saltValueBytes, hash, iterations );
			var keyBytes = derivedPassword.GetBytes( keySize / 8 );

			var rijndaelManaged = new RijndaelManaged { Mode = CipherMode.CBC };
			var encryptor = rijndaelManaged.CreateEncryptor( keyBytes, initVectorBytes );

			var memStream = new MemoryStream();
			var cryptoStream = new CryptoStream( memStream, encryptor, CryptoStreamMode.Write );
			cryptoStream.Write( plainTextBytes, 0, plainTextBytes.Length );
			// FlushFinalBlock writes the padded last block, and ToArray must come after it to
			// capture the complete ciphertext.
			cryptoStream.FlushFinalBlock();
			var cipherTextBytes = memStream.ToArray();
			memStream.Close();
			cryptoStream.Close();
			return Convert.ToBase64String( cipherTextBytes );
		}
	}
}
