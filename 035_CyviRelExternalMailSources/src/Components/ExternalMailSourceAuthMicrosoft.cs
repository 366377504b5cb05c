/*
 * Gets an app-only access token for Microsoft Graph with the OAuth2 client-credentials flow on
 * behalf of a mail source. The JSON entry point goes through the base class, which deserializes
 * the mail source, calls the typed AuthenticateSilent here and serializes the updated source back.
 * The typed path resets the source's status fields, builds an MSAL confidential client from the
 * JSON configuration stored in the source, optionally routing it through a proxy, and attaches a
 * token cache bound to the source. It then waits up to the configured timeout for the token and
 * marks the source Authenticated only when a non-empty token comes back. Interactive
 * authentication is not offered and throws.
 */
using CyviRel.ExternalMailSources.Types;
using CyviRel.Native;
using LoggingHelper = CyviRel.Native.LoggingHelper;
using System;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using System.Net;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CyviRel.ExternalMailSources.Components
{
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	[Guid("64F748C7-C6C0-5CA9-B558-0CD305A59BEA")]
	public class ExternalMailSourceAuthMicrosoft :
		ExternalMailSourceAuthOauth2,
		IExternalMailSourceAuth,
		IExternalMailSourceAuthJson
	{
		[DllImport("user32.dll")]
		public static extern IntPtr GetDesktopWindow();

		#region IExternalMailSourceAuthJson implementation

		/// <summary>
		/// Stores the configuration in a module-wide static and starts the logger;
		/// AuthenticateSilent later reads AuthenticationTimeout from that shared configuration.
		/// </summary>
		void IExternalMailSourceAuthJson.Init(ExternalMailSourcesCommonConf configuration)
		{
			ExternalMailSourcesModule.Configuration = configuration;
			ExternalMailSourceLogger.Init();
		}

		string IExternalMailSourceAuth.AuthenticateInterActive(
			 ref MailSource mailSource)
		{
			// Callers must use AuthenticateSilent instead.
			throw new NotImplementedException("AuthenticateInteractive is not implemented for Microsoft authentication, use AuthenticateSilent");
		}
		
		string IExternalMailSourceAuthJson.AuthenticateInterActive(
			 ref string mailSourceAsJson)
		{
			throw new NotImplementedException("AuthenticateInteractive is not implemented for Microsoft authentication, use AuthenticateSilent");
		}
		
		string IExternalMailSourceAuth.AuthenticateSilent(
			 ref MailSource mailSource)
		{
			string accessToken = "";
			// Status is set to Error and the user info and impersonation account are cleared
			// before any work, so a caller holding this object sees Error after any exception;
			// only ProcessAuthenticationResult sets Authenticated.
			mailSource.Oauth2.Oauth2Status = MailSourceOauth2Status.Error;
			mailSource.Oauth2.Oauth2UserInfo = "";
			mailSource.Impersonation.Account = "";
			// A null proxy becomes "" so CreateOAuth2ClientApp can pick the direct path with a
			// plain comparison against "".
			if (mailSource.Oauth2.ProxyAddress == null) { mailSource.Oauth2.ProxyAddress = ""; }
			try
			{
				// This assignment is process-wide and applies to every later ServicePointManager
				// connection, not only this request.
				System.Net.ServicePointManager.SecurityProtocol =
					 System.Net.SecurityProtocolType.Tls12;

				ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.Higher, "Create the client application for authentication.");
				TokenCacheMicrosoft tokenCache = new TokenCacheMicrosoft(mailSource);
				IConfidentialClientApplication app = CreateOAuth2ClientApp(mailSource, tokenCache);

				ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.Higher, "Authenticate.");
				Task<AuthenticationResult> at = app.AcquireTokenForClient(scopes: scopes).ExecuteAsync();
				// The timeout is in milliseconds; the message divides by 1000 with integer
				// division, so 30000 reads "30 seconds" and 1500 reads "1 seconds". Waiting does
				// not cancel the request. If the task faults, Wait throws an AggregateException,
				// which the general catch wraps as AuthenticationFailed.
				if (!at.Wait(ExternalMailSourcesModule.Configuration.AuthenticationTimeout))
				{
					throw new MailSourceException(MailSourceError.AuthenticationTimeout,
						"Authentication was not completed because of timeout. Timeout is " + (ExternalMailSourcesModule.Configuration.AuthenticationTimeout / 1000).ToString() + " seconds.");
				}
				AuthenticationResult result = at.Result;

				accessToken = ProcessAuthenticationResult(result, ref mailSource);

			}
			catch (MailSourceException)
			{
				// Rethrown unchanged so the timeout and InvalidAccessToken codes reach the caller
				// instead of being wrapped as AuthenticationFailed.
				throw;
			}
			catch (Exception e)
			{
				throw new MailSourceException(MailSourceError.AuthenticationFailed, "Silent Microsoft authentication failed.", e);
			}
			return accessToken;
		}
		
		string IExternalMailSourceAuthJson.AuthenticateSilent(
			 ref string mailSourceAsJson)
		{
			// Runs the base class JSON round trip, which calls the typed AuthenticateSilent above
			// on this same object.
			return base.AuthenticateSilent(ref mailSourceAsJson);
		}

		#endregion // IExternalMailSourceAuthJson implementation

		/// <summary>
		/// The ".default" scope asks for all application permissions granted to the app
		/// registration, which is what the client-credentials flow expects.
		/// </summary>
		private readonly string[] scopes = { "https://graph.microsoft.com/.default" };
		
		private IConfidentialClientApplication CreateOAuth2ClientApp(MailSource mailSource, TokenCacheMicrosoft tokenCache)
		{
			string tokenUrl = "https://login.microsoftonline.com/";
			// Oauth2Configuration holds the client id, secret and tenant as JSON; a null result
			// falls back to a default configuration.
			ExternalMailSourceConfiguration conf = JsonConvert.DeserializeObject<ExternalMailSourceConfiguration>(mailSource.Oauth2.Oauth2Configuration);

			if (conf == null) { conf = new ExternalMailSourceConfiguration(); }

			// Log configuration with sanitized ClientSecret
			if (ExternalMailSourceLogger.IsLoggingEnabled)
			{
				// A clone is masked so the configuration used for the real request keeps the full
				// secret; for example "abcdef" is logged as "abc*****".
				ExternalMailSourceConfiguration displayConf = conf.Clone();
				if (displayConf.ClientSecret.Length > 3)
				{
					displayConf.ClientSecret = displayConf.ClientSecret.Substring(0, 3) + "*****";
				}
				ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.VeryHigh, "Configuration: " +
						JsonConvert.SerializeObject(displayConf, Formatting.None));
			}

			IConfidentialClientApplication app;
			if (mailSource.Oauth2.ProxyAddress == "")
			{
				// The authority is the login URL plus the tenant id, and the second argument asks
				// MSAL to validate it.
				app = ConfidentialClientApplicationBuilder
					.Create(conf.ClientId)
					.WithClientSecret(conf.ClientSecret)
					.WithAuthority(tokenUrl + conf.TenantId, true)
					.Build();
			}
			else
			{
				// A proxy address without the http:// prefix is not recognized, so add it
				ExternalMailSourceAuthMicrosoft.proxyAddress = mailSource.Oauth2.ProxyAddress;
				if (proxyAddress.Length < 7 || proxyAddress.Substring(0, 7).ToLower() != "http://")
					proxyAddress = "http://" + proxyAddress;

				// The factory's constructor reads the static proxyAddress, so the field must be
				// set before this line.
				IMsalHttpClientFactory factory = new ClientWithProxyFactory();
				app = ConfidentialClientApplicationBuilder
						.Create(conf.ClientId)
						.WithClientSecret(conf.ClientSecret)
						.WithAuthority(tokenUrl + conf.TenantId, true)
						.WithHttpClientFactory(factory)
						.Build();
			}

			// AcquireTokenForClient keeps its app-level tokens in the app token cache, so that is the
			// cache stored with the mail source.
			tokenCache.EnableSerialization(app.AppTokenCache);

			return app;
		}
		/// <summary>
		/// Shared by all instances; written just before each ClientWithProxyFactory is created and
		/// read in its constructor.
		/// </summary>
		private static string proxyAddress = "";
		/// <summary>
		/// Hands MSAL one HttpClient built at construction that sends every request through the
		/// proxy; GetHttpClient returns that same instance on each call.
		/// </summary>
		private class ClientWithProxyFactory : IMsalHttpClientFactory
		{
			private readonly HttpClient httpClient;

			public ClientWithProxyFactory()
			{
				var proxy = new WebProxy(
					new Uri(proxyAddress), 
					BypassOnLocal: false
				);

				var handler = new HttpClientHandler
				{
					Proxy = proxy,
					UseProxy = true
				};

				// Passing false means disposing the HttpClient does not dispose the handler.
				httpClient = new HttpClient(handler, false);
			}

			public HttpClient GetHttpClient()
			{
				return httpClient;
			}
		}

		/// <summary>
		/// Logs only the token's length, never the token, sets Authenticated for a non-empty token
		/// and throws InvalidAccessToken for a null or empty one.
		/// </summary>
		private string ProcessAuthenticationResult(AuthenticationResult result, ref MailSource mailSource)
		{
			ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.Higher, "Process authentication result.");
			ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.VeryHigh, "<Access token length: " +
							(result.AccessToken != null ? result.AccessToken.Length : 0).ToString() + ">");

			string accessToken = result.AccessToken;
			if (accessToken != null &&
				 accessToken.Length > 0)
			{
				mailSource.Oauth2.Oauth2Status = MailSourceOauth2Status.Authenticated;
			}
			else
			{
				throw new MailSourceException(MailSourceError.InvalidAccessToken, "No access token received in Microsoft authentication.");
			}

			ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.Higher, "Processed authentication result.", true);
			return accessToken;
		}

		

	}
}
