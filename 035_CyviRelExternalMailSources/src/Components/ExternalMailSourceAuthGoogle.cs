/*
 * Signs a mail source in to Google with OAuth2, returns the access token and writes the account
 * address and status back into the MailSource. The interactive path empties the token cache, shows
 * a small cancel dialog on a pool thread while the browser sign-in runs, and waits up to the
 * configured timeout. The silent path needs a non-empty token cache and tries a refresh first.
 * Both paths get a credential from AuthorizeAsync and pass it to ProcessAuthenticationResult,
 * which checks it and looks up the Gmail profile.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using CyviRel.ExternalMailSources.Types;
using Newtonsoft.Json;
using LoggingHelper = CyviRel.Native.LoggingHelper;
using Resources = CyviRel.Resources;

namespace CyviRel.ExternalMailSources.Components
{
	[Guid("D08CB55E-F23A-5E08-B241-264D71CB9FD0")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]

	/// <summary>
	/// Google authentication.
	/// </summary>
	public class ExternalMailSourceAuthGoogle : ExternalMailSourceAuthOauth2, IExternalMailSourceAuth, IExternalMailSourceAuthJson
	{
		#region Concrete fields and constants

		/// <summary>
		/// The only scope requested; it asks Google for full Gmail access, which the profile lookup
		/// in ProcessAuthenticationResult also runs under.
		/// </summary>
		readonly string[] scopes = { "https://mail.google.com/" };

		#endregion Concrete fields and constants

		#region HttpClientFactory

		/// <summary>
		/// Google API client factory used when a proxy address is configured, so every HTTP client
		/// the authorization flow builds sends its traffic through that proxy.
		/// </summary>
		private class HttpProxyClientFactory : HttpClientFactory
		{
			private readonly Uri uriProxy;

			public HttpProxyClientFactory(Uri proxy)
			{
				uriProxy = proxy;
			}

			protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args)
			{
				var httpHandler = new HttpClientHandler();
				httpHandler.UseProxy = true;
				// The second argument sets BypassOnLocal, so local addresses are reached directly
				// rather than through the proxy.
				httpHandler.Proxy = new WebProxy(uriProxy, true);
				return httpHandler;
			}
		}
		#endregion HttpClientFactory

		#region Methods

		public ExternalMailSourceAuthGoogle()
		{
		}

		/// <summary>
		/// Copies the configuration into the static module settings that both authentication paths
		/// read, above all AuthenticationTimeout, and starts the logger; without this call,
		/// whatever Configuration already holds applies.
		/// </summary>
		void IExternalMailSourceAuthJson.Init(ExternalMailSourcesCommonConf configuration)
		{
			ExternalMailSourcesModule.Configuration = configuration;
			ExternalMailSourceLogger.Init();
		}
		#endregion Methods

		#region Implementation of IExternalMailSourceAuth interface

		string IExternalMailSourceAuth.AuthenticateInterActive(ref MailSource mailSource)
		{
			// Marks the attempt as failed and clears the account up front, so any exception leaves
			// the source in Error with no user; only ProcessAuthenticationResult sets
			// Authenticated.
			mailSource.Oauth2.Oauth2Status = MailSourceOauth2Status.Error;
			mailSource.Oauth2.Oauth2UserInfo = "";
			mailSource.Impersonation.Account = "";

			Resources.Strings.Culture = Resources.Helper.GetCurrentCultureInfo();
			string accessToken;

			using (var cancellationTokenSource = new CancellationTokenSource())
			{
				// The dialog is created before the try block so that the finally block can always
				// close it. It is closed on the thread that shows it, once it is shown and the wait
				// has ended.
				var cancelDialog = GetCancelDialog(cancellationTokenSource);
				var waitEnded = new TaskCompletionSource<bool>();
				cancelDialog.Shown += (sender, e) => waitEnded.Task.ContinueWith(t => cancelDialog.BeginInvoke(new Action(cancelDialog.Close)));
				// Stays a completed task if an exception is thrown before the dialog is started,
				// so the wait in the finally block returns at once.
				var dialogTask = Task.CompletedTask;
				try
				{
					var configuration = JsonConvert.DeserializeObject<ExternalMailSourceConfiguration>(mailSource.Oauth2.Oauth2Configuration);
					if (ExternalMailSourceLogger.IsLoggingEnabled)
					{
						// The clone is masked and the configuration itself is not, so the full
						// secret still reaches AuthorizeAsync; for example, a secret abcdef is
						// logged as abc*****.
						var message = configuration.Clone();
						if (message.ClientSecret.Length > 3)
						{
							message.ClientSecret = message.ClientSecret.Substring(0, 3) + "*****";
						}
						ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.SensitiveData, "Configuration: " + JsonConvert.SerializeObject(message, Formatting.None), null);
					}
					// Replaces the stored token cache with an empty one before the data store is
					// built over this source, so the sign-in starts without earlier tokens.
					mailSource.Oauth2.TokenCache = new Bytes();
					var tokenCache = new TokenCacheGoogle(mailSource);

					ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.Higher, "Authenticate.", null);

					var authTask = AuthorizeAsync(true, configuration.ClientId, configuration.ClientSecret, mailSource.Oauth2.ProxyAddress, tokenCache, cancellationTokenSource.Token);
					// ShowDialog runs its own message loop on a thread-pool thread, so the wait
					// below is not blocked by it. Closing the dialog cancels the wait and the sign-in.
					dialogTask = Task.Run(() => { cancelDialog.ShowDialog(); });

					// Task completed successfully.
					if (!authTask.Wait(ExternalMailSourcesModule.Configuration.AuthenticationTimeout, cancellationTokenSource.Token))
					{
						// The timeout is in milliseconds, so with the default of 60000 the message
						// says 60 seconds. If the dialog is closed first, Wait throws
						// OperationCanceledException instead, and the general catch reports that
						// as AuthenticationFailed.
						throw new MailSourceException(MailSourceError.AuthenticationTimeout, "Authentication was not completed because of timeout. Timeout is " + (ExternalMailSourcesModule.Configuration.AuthenticationTimeout / 1000).ToString() + " seconds.");
					}
					
					var credential = authTask.Result;

					accessToken = ProcessAuthenticationResult(credential, ref mailSource);
				}
				catch (MailSourceException)
				{
					// Rethrown unchanged so that specific codes such as AuthenticationTimeout or
					// InvalidAccessToken are not rewrapped as AuthenticationFailed.
					throw;
				}
				catch (Exception e)
				{
					throw new MailSourceException(MailSourceError.AuthenticationFailed, "Interactive Google authentication failed.", e);
				}
				finally
				{
					// Closing the dialog raises FormClosing, which cancels the token source. After a
					// timeout this stops the sign-in and closes its loopback receiver; the dialog is
					// waited for so that it has closed before the token source is disposed.
					waitEnded.SetResult(true);
					Task.WaitAny(dialogTask);
				}
			}
			return accessToken;
		}

		string IExternalMailSourceAuthJson.AuthenticateInterActive(ref string mailSourceAsJson)
		{
			// Explicit interface members can't be called by simple name, so this call binds to the
			// string overload inherited from ExternalMailSourceAuthOauth2.
			return AuthenticateInterActive(ref mailSourceAsJson);
		}

		string IExternalMailSourceAuth.AuthenticateSilent(ref MailSource mailSource)
		{
			mailSource.Oauth2.Oauth2Status = MailSourceOauth2Status.Error;
			mailSource.Oauth2.Oauth2UserInfo = "";
			mailSource.Impersonation.Account = "";
			string accessToken;

			try
			{
				var configuration = JsonConvert.DeserializeObject<ExternalMailSourceConfiguration>(mailSource.Oauth2.Oauth2Configuration);
				if (ExternalMailSourceLogger.IsLoggingEnabled)
				{
					var message = configuration.Clone();
					if(message.ClientSecret.Length > 3)
					{
						message.ClientSecret = message.ClientSecret.Substring(0, 3) + "*****";
					}
					ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.SensitiveData, "Configuration: " + JsonConvert.SerializeObject(message, Formatting.None), null);
				}

				// Silent sign-in needs previously stored tokens; with an empty cache it fails with
				// TokenCacheEmpty before any network call.
				if (mailSource.Oauth2.TokenCache.ByteArray.Length == 0)
				{
					throw new MailSourceException(MailSourceError.TokenCacheEmpty, "There is no tokens to perform silent authentication with.");
				}

				var tokenCache = new TokenCacheGoogle(mailSource);

				ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.Higher, "Authenticate.", null);
				var authTask = AuthorizeAsync(false, configuration.ClientId, configuration.ClientSecret, mailSource.Oauth2.ProxyAddress, tokenCache, CancellationToken.None);

				// Task completed successfully.
				if (!authTask.Wait(ExternalMailSourcesModule.Configuration.AuthenticationTimeout))
				{
					throw new MailSourceException(MailSourceError.AuthenticationTimeout, "Authentication was not completed because of timeout. Timeout is " + (ExternalMailSourcesModule.Configuration.AuthenticationTimeout / 1000).ToString() + " seconds.");
				}

				var credential = authTask.Result;

				accessToken = ProcessAuthenticationResult(credential, ref mailSource);
			}
			catch (MailSourceException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new MailSourceException(MailSourceError.AuthenticationFailed, "Silent Google authentication failed.", e);
			}
			return accessToken;
		}

		string IExternalMailSourceAuthJson.AuthenticateSilent(ref string mailSourceAsJson)
		{
			return AuthenticateSilent(ref mailSourceAsJson);
		}
		
		#endregion

		#region Google specific methods
		private async Task<UserCredential> AuthorizeAsync(bool isInteractive, string clientId, string clientSecret, string proxyAddress, TokenCacheGoogle tokenCache, CancellationToken cancellationToken)
		{
			// Need to add this in order to make this work with gmail.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			var initialzer = new GoogleAuthorizationCodeFlow.Initializer();
			initialzer.ClientSecrets = new ClientSecrets();
			initialzer.ClientSecrets.ClientId = clientId;
			initialzer.ClientSecrets.ClientSecret = clientSecret;
			initialzer.Scopes = scopes;
			initialzer.DataStore = tokenCache;
			initialzer.AccessMethod = new BearerToken.QueryParameterAccessMethod();
			// select_account makes Google show its account chooser; none asks Google to show no
			// page, so a silent attempt that would need the user fails rather than waiting.
			initialzer.Prompt = isInteractive ? "select_account" : "none";

			var proxyUri = ExternalMailSource.GetUriFromString(proxyAddress);
			if (proxyUri != null)
			{
				initialzer.HttpClientFactory = new HttpProxyClientFactory(proxyUri);
			}

			var flow = new AuthorizationCodeFlow(initialzer);
			var receiver = new LocalServerCodeReceiver();

			if (!isInteractive)
			{
				var token = await flow.LoadTokenAsync(tokenCache.TokenCacheKey, CancellationToken.None)
					.ConfigureAwait(false);
				// A refresh is tried only when the library forces retrieval or a loaded token has
				// expired; a missing token or a still-valid one falls through to the installed-app
				// flow.
				if (flow.ShouldForceTokenRetrieval() || (token != null && token.IsExpired(flow.Clock)))
				{
					// Built on the same flow and key, so a successful refresh stores the new token
					// back through the flow's data store.
					var credential = new UserCredential(flow, tokenCache.TokenCacheKey, token);
					if (await credential.RefreshTokenAsync(CancellationToken.None).ConfigureAwait(false))
					{
						return credential;
					}
				}
			}
			var authorizationCodeInstalledApp = new AuthorizationCodeInstalledApp(flow, receiver);
			// The installed-app flow first loads the token stored under this key and opens the
			// browser only when that token is missing or cannot be refreshed; cancellation stops
			// the flow and its loopback receiver.
			return await authorizationCodeInstalledApp.AuthorizeAsync(tokenCache.TokenCacheKey, cancellationToken).ConfigureAwait(false);
		}

		private string ProcessAuthenticationResult(UserCredential credential, ref MailSource mailSource )
		{
			ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.Higher, "Process authentication result.", null);
			ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.SensitiveData, "<Access token: " + MaskToken(credential.Token.AccessToken) + ">" + " <Refresh token: " + MaskToken(credential.Token.RefreshToken) + ">");

			string accessToken = credential.Token.AccessToken;
			if (!string.IsNullOrEmpty(accessToken))
			{
				var service = new Google.Apis.Gmail.v1.GmailService(new BaseClientService.Initializer()
				{
					HttpClientInitializer = credential,
					ApplicationName = "CyviRel External Mail Sources"
				});

				// Asks Gmail for the signed-in user's profile with this credential; the returned
				// address becomes both the displayed user and the impersonation account. If this
				// call throws, the status stays Error.
				Profile profile = service.Users.GetProfile("me").Execute();

				mailSource.Oauth2.Oauth2UserInfo = profile.EmailAddress;
				mailSource.Impersonation.Account = profile.EmailAddress;
				mailSource.Oauth2.Oauth2Status = MailSourceOauth2Status.Authenticated;
			}
			else
			{
				throw new MailSourceException(MailSourceError.InvalidAccessToken, "Invalid access token received in interactive Google authentication.");
			}

			ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.Higher, "Processed authentication result.", succeeded: true);
			return accessToken;
		}

		/// <summary>
		/// Masks a token so that it can be written to the log.
		/// </summary>
		/// <param name="token">Token to mask.</param>
		/// <returns>Masked token.</returns>
		private static string MaskToken(string token)
		{
			if (string.IsNullOrEmpty(token))
			{
				return "<none>";
			}
			// Keeps the first four characters only when the token is longer than four: abcdefgh
			// gives abcd****, and abcd gives ****.
			return (token.Length > 4 ? token.Substring(0, 4) : "") + "****";
		}

		/// <summary>
		/// Creates a dialog for cancel authentication purposes.
		/// </summary>
		/// <param name="cancellationTokenSource">Cancellation token source.</param>
		/// <returns>Reguested dialog as Form.</returns>
		private static Form GetCancelDialog(CancellationTokenSource cancellationTokenSource)
		{
			var dialog = new Form();
			dialog.Width = 300;
			dialog.Height = 150;
			dialog.Text = "CyviRel";
			dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
			dialog.MaximizeBox = false;
			dialog.MinimizeBox = false;

			// FormClosing fires for the Cancel button, for the window's close box and for the
			// close posted after the wait, so each of these cancels the token source; after a
			// successful wait the cancel changes nothing.
			dialog.FormClosing += (action, token) =>
			{
				cancellationTokenSource.Cancel();
			};

			var label = new Label() { Left = 12, Top = 9, Width = 270, Text = Resources.Strings.CompleteAuthInBrowser };
			var button = new Button() { Left = 197, Top = 76, Width = 75, Text = Resources.Strings.DialogCancelButton };

			button.Click += (sender, e) => { dialog.Close(); };

			dialog.Controls.Add(button);
			dialog.Controls.Add(label);

			return dialog;
		}
		#endregion Google specific methods
	}
}
