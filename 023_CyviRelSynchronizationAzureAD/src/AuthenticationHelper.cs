/*
 * Reads the Azure AD connection settings once, at construction, and then supplies access tokens
 * and ready-made clients for either the Azure AD Graph API or Microsoft Graph. Tokens come from
 * ADAL unless both UseMsalAuthentication and the Microsoft Graph switch are on. In that case a
 * confidential client application is taken from a process-wide cache, and MSAL is asked for a
 * client-credentials token. The Azure AD Graph client and the ADAL-based Graph client get their
 * tokens through the retrying loop. The MSAL-based Graph client fetches a token on each request,
 * with a single attempt.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using CyviRel.SynchronizationProviders;

namespace CyviRel.Synchronization.AzureAD
{
    internal class AuthenticationHelper
    {
        /// <summary>
        /// Static, so every instance and thread shares one application per distinct authority,
        /// client ID and secret fingerprint. MSAL keeps its token cache inside each application, so
        /// reusing the application lets later calls return a cached token instead of contacting the
        /// identity provider.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IConfidentialClientApplication> MsalApplications =
            new ConcurrentDictionary<string, IConfidentialClientApplication>();

        /// <summary>
        /// These defaults are replaced in SetConnectionSettings, which the constructor always
        /// calls.
        /// </summary>
        private string TenantName = "";
        private string TenantId = "";
        private string ClientId = "";
        private string ClientSecret = "";
        private string AuthString = ""; // https://login.windows.net/
        private string AzureADGraphAPIResourceUrl = "";
        private int MaxLoginAttempts = 3;
        private int WaitBetweenLoginAttemptsInMilliseconds = 5000;
        private string MicrosoftGraphAPIBaseUrl = "";
        private string MicrosoftGraphAPIResourceUrl = "";
        private string UseMicrosoftGraphAPI = "";
        /// <summary>
        /// True when the UseMicrosoftGraphAPI setting is exactly "true" or is missing. It decides
        /// the API and the token resource, and together with UseMsalAuthentication it decides the
        /// token library.
        /// </summary>
        public bool IsMicrosoftGraphAPIUsed { get; private set; }
        private ISynchronizationStringDictionary PluginSettings;
        /// <summary>
        /// Takes effect only when Microsoft Graph is used; for the Azure AD Graph API, ADAL is used
        /// whatever this holds.
        /// </summary>
        private bool UseMsalAuthentication;

        public string Domain { get; private set; }
        public int MicrosoftGraphAPIPageSize { get; private set; }

        public AuthenticationHelper( string domain, ISynchronizationStringDictionary pluginSettings )
        {
            // Domain and PluginSettings are assigned before SetConnectionSettings because its
            // success log prints Domain and its failure path logs through PluginSettings.
            this.Domain = domain;
            // Overwritten by SetConnectionSettings, which falls back to the same 100 when the
            // setting is absent.
            this.MicrosoftGraphAPIPageSize = 100; // default
            this.IsMicrosoftGraphAPIUsed = false;
            this.PluginSettings = pluginSettings;

            this.SetConnectionSettings( pluginSettings );
        }

        /// <summary>
        /// Sets up the settings that are needed for the connection.
        /// </summary>
        /// <param name="pluginSettings">Settings from vault extension configuration.</param>
        private void SetConnectionSettings( ISynchronizationStringDictionary pluginSettings )
        {
            // Any failure is logged as a warning and rethrown, so construction fails. One example
            // is Int32.Parse throwing FormatException on a non-numeric MaxLoginAttempts.
            try
            {
                string message = "Setting up the connection to Azure Active Directory with following parameters: " + "\n\n";
                this.TenantName = pluginSettings.Contains( "TenantName" ) ? pluginSettings[ "TenantName" ] : "";
                message += "TenantName -> " + this.TenantName + "\n";
                this.TenantId = pluginSettings.Contains( "TenantId" ) ? pluginSettings[ "TenantId" ] : "";
                message += "TenantId -> " + this.TenantId + "\n";
                this.ClientId = pluginSettings.Contains( "ClientId" ) ? pluginSettings[ "ClientId" ] : "";
                message += "ClientId -> " + this.ClientId + "\n";
                this.ClientSecret = pluginSettings.Contains( "ClientSecret" ) ? pluginSettings[ "ClientSecret" ] : "";
                // Only the secret's character count is written to the log, not its value.
                message += "ClientSecret -> * " + this.ClientSecret.Length + " characters *" + "\n";
                // Each absent key falls back to a default, while a present key is used as given,
                // even if it is empty.
                this.AuthString = pluginSettings.Contains( "AuthString" ) ? pluginSettings[ "AuthString" ] : "https://login.windows.net/";
                message += "AuthString -> " + this.AuthString + "\n";
                this.AzureADGraphAPIResourceUrl = pluginSettings.Contains(
                    "ResourceUrl" ) ? pluginSettings[ "ResourceUrl" ] : "https://graph.windows.net/";
                message += "ResourceUrl -> " + this.AzureADGraphAPIResourceUrl + "\n";
                this.MaxLoginAttempts = Int32.Parse(
                    pluginSettings.Contains( "MaxLoginAttempts" ) ? pluginSettings[ "MaxLoginAttempts" ] : "3" );
                message += "MaxLoginAttempts -> " + this.MaxLoginAttempts + "\n";
                this.WaitBetweenLoginAttemptsInMilliseconds = Int32.Parse(
                    pluginSettings.Contains( "WaitBetweenLoginAttemptsInMilliseconds" ) ? pluginSettings[ "WaitBetweenLoginAttemptsInMilliseconds" ] : "5000" );
                message += "WaitBetweenLoginAttemptsInMilliseconds -> " + this.WaitBetweenLoginAttemptsInMilliseconds + "\n";
                this.UseMicrosoftGraphAPI = pluginSettings.Contains( "UseMicrosoftGraphAPI" ) ? pluginSettings[ "UseMicrosoftGraphAPI" ] : "true";
                // The comparison is case-sensitive, so "True" or "TRUE" selects the Azure AD Graph
                // API.
                IsMicrosoftGraphAPIUsed = this.UseMicrosoftGraphAPI.Equals( "true" );
                message += "UseMicrosoftGraphAPI -> " + this.UseMicrosoftGraphAPI + "\n";
                this.MicrosoftGraphAPIBaseUrl = pluginSettings.Contains( "MicrosoftGraphAPIBaseUrl" ) ? pluginSettings[ "MicrosoftGraphAPIBaseUrl" ] : "https://graph.microsoft.com/v1.0";
                message += "MicrosoftGraphAPIBaseUrl -> " + this.MicrosoftGraphAPIBaseUrl + "\n";
                this.MicrosoftGraphAPIResourceUrl = pluginSettings.Contains( "MicrosoftGraphAPIResourceUrl" ) ? pluginSettings[ "MicrosoftGraphAPIResourceUrl" ] : "https://graph.microsoft.com/";
                message += "MicrosoftGraphAPIResourceUrl -> " + this.MicrosoftGraphAPIResourceUrl + "\n";
                this.MicrosoftGraphAPIPageSize = Int32.Parse( pluginSettings.Contains( "MicrosoftGraphAPIPageSize" ) ? pluginSettings[ "MicrosoftGraphAPIPageSize" ] : "100" );
                message += "MicrosoftGraphAPIPageSize -> " + this.MicrosoftGraphAPIPageSize + "\n";
                // The key must be present and exactly "true"; unlike the Graph switch, a missing
                // key means false.
                this.UseMsalAuthentication = pluginSettings.Contains( "UseMsalAuthentication" ) && pluginSettings[ "UseMsalAuthentication" ].Equals( "true" );
                message += "UseMsalAuthentication -> " + this.UseMsalAuthentication + "\n";

                Log.WriteToApplicationLog( message + "\n" + "Domain = " + this.Domain + "\n" + "IsMicrosoftGraphAPIUsed = " + this.IsMicrosoftGraphAPIUsed + "\n", System.Diagnostics.EventLogEntryType.Information, pluginSettings );
            }
            catch ( Exception ex )
            {
                Log.WriteToApplicationLog( "Setting Azure AD configuration failed:\n\n" + ex, System.Diagnostics.EventLogEntryType.Warning, this.PluginSettings );

                throw;
            }
        }

        /// <summary>
        /// Acquires an access token for authentication.
        /// </summary>
        /// <param name="maxAttempts">Maximum number of attempts.</param>
        /// <param name="waitBetweenAttemptsInMilliseconds">Number of milliseconds between attempts.</param>
        /// <returns>The token as a string.</returns>
        public async Task<string> AcquireTokenAsyncForApplicationAsync(int maxAttempts, int waitBetweenAttemptsInMilliseconds)
        {
            // attemptNumber only numbers the log lines, while attemptsLeft controls the loop.
            // Example with maxAttempts 3 and a 5000 ms wait: fail, wait 5 s, fail, wait 5 s, fail,
            // then the third exception is rethrown to the caller.
            int attemptNumber = 1;
            int attemptsLeft = maxAttempts;
            while (attemptsLeft > 0)
            {
                try
                {
                    Log.WriteToApplicationLog( "Authentication attempt: " + attemptNumber, System.Diagnostics.EventLogEntryType.Information, this.PluginSettings );
                    attemptNumber = attemptNumber + 1;
                    return await GetAuthenticationTokenAsync();
                }
                catch (Exception ex)
                {
                    // Each failure is logged at Information level, and the last one is rethrown
                    // with its original stack trace.
                    Log.WriteToApplicationLog( "Authenticating to " + GetAuthenticationTargetDescription() + " failed:\n\n" + ex, System.Diagnostics.EventLogEntryType.Information, this.PluginSettings );

                    attemptsLeft = attemptsLeft - 1;
                    if (attemptsLeft == 0)
                    {
                        throw;
                    }

                    await Task.Delay(waitBetweenAttemptsInMilliseconds);
                }
            }

            // Reached only when maxAttempts is zero or negative, since the loop then never runs; a
            // positive count either returns a token or throws.
            return null;
        }

        /// <summary>
        /// Gets the authentication token.
        /// </summary>
        /// <returns>Task containing token string.</returns>
        public async Task<string> GetAuthenticationTokenAsync()
        {
            // MSAL is used only when both flags are on; every other combination goes to ADAL.
            if ( this.UseMsalAuthentication && this.IsMicrosoftGraphAPIUsed )
            {
                return await GetAuthenticationTokenWithMsalAsync();
            }

            return await GetAuthenticationTokenWithAdalAsync();
        }

        private async Task<string> GetAuthenticationTokenWithAdalAsync()
        {
            string authority = this.AuthString + this.TenantName;
            if ( this.IsMicrosoftGraphAPIUsed && this.Domain != null && this.Domain.Length > 0 )
            {
                authority += "/" + this.Domain;
            }

            // The false argument turns off authority validation, so ADAL accepts authority URLs it
            // does not recognise.
            AuthenticationContext authenticationContext = new AuthenticationContext( authority, false );
            ClientCredential clientCredential = new ClientCredential( this.ClientId, this.ClientSecret );
            // Picks the resource that matches the selected API, so the token is issued for the API
            // the clients will call.
            string resourceUrl = this.IsMicrosoftGraphAPIUsed ? this.MicrosoftGraphAPIResourceUrl : this.AzureADGraphAPIResourceUrl;
            var authenticationResult = await authenticationContext.AcquireTokenAsync( resourceUrl, clientCredential );

            return authenticationResult.AccessToken;
        }

        private async Task<string> GetAuthenticationTokenWithMsalAsync()
        {
            var application = GetMsalApplication();
            // AcquireTokenForClient looks in the application's cache first. Only a token freshly
            // issued by the identity provider triggers the log line, so cache hits are not logged.
            var result = await application.AcquireTokenForClient(new[] { GetMsalScope() }).ExecuteAsync();
            if (result.AuthenticationResultMetadata.TokenSource == TokenSource.IdentityProvider)
            {
                Log.WriteToApplicationLog("Acquired a new access token with MSAL.", System.Diagnostics.EventLogEntryType.Information, this.PluginSettings);
            }

            return result.AccessToken;
        }

        private IConfidentialClientApplication GetMsalApplication()
        {
            // Unlike the ADAL path, the trailing slash is trimmed and re-added, so AuthString
            // works with or without it. Domain is not part of this authority.
            var authority = this.AuthString.TrimEnd( '/' ) + "/" + this.TenantName;
            // The secret appears only as its hash, so a changed secret yields a new key and a new
            // application. Newlines separate the three parts.
            var cacheKey = authority + "\n" + this.ClientId + "\n" + this.GetClientSecretFingerprint();
            // Under contention GetOrAdd may run the factory more than once, but only one built
            // application is stored and returned for a given key.
            return MsalApplications.GetOrAdd(
                cacheKey,
                key => ConfidentialClientApplicationBuilder.Create(this.ClientId)
                    .WithAuthority(authority, false)
                    .WithClientSecret(this.ClientSecret)
                    .Build() );
        }

        private string GetClientSecretFingerprint()
        {
            using ( var sha256 = SHA256.Create() )
            {
                // BitConverter.ToString gives uppercase hex pairs separated by dashes, which is 95
                // characters for the 32-byte SHA-256 digest.
                return BitConverter.ToString( sha256.ComputeHash( Encoding.UTF8.GetBytes( this.ClientSecret ) ) );
            }
        }

        /// <summary>
        /// Makes a single attempt with no retry or delay, once per request of the MSAL-based Graph
        /// client. A failure is logged and rethrown into that request.
        /// </summary>
        private async Task<string> AcquireTokenForGraphRequestAsync()
        {
            try
            {
                return await GetAuthenticationTokenAsync();
            }
            catch (Exception ex)
            {
                Log.WriteToApplicationLog( "Authenticating to " + GetAuthenticationTargetDescription() + " failed:\n\n" + ex, System.Diagnostics.EventLogEntryType.Information, this.PluginSettings );
                throw;
            }
        }

        /// <summary>
        /// Uses the same selection rule as GetAuthenticationTokenAsync, so the log names the path
        /// actually taken.
        /// </summary>
        private string GetAuthenticationTargetDescription()
        {
            var apiName = this.IsMicrosoftGraphAPIUsed ? "Microsoft Graph API" : "Azure AD Graph API";
            var authLibrary = this.UseMsalAuthentication && this.IsMicrosoftGraphAPIUsed ? "MSAL" : "ADAL";
            return apiName + " with " + authLibrary;
        }

        private string GetMsalScope()
        {
            return this.MicrosoftGraphAPIResourceUrl.TrimEnd( '/' ) + "/.default";
        }

        /// <summary>
        /// Creates an ActiveDirectoryClient for calling the Azure AD Graph API.
        /// </summary>
        /// <returns>ActiveDirectoryClient for calling the Azure AD Graph API.</returns>
        public ActiveDirectoryClient GetActiveDirectoryClientAsApplication()
        {
            return new ActiveDirectoryClient(
                new Uri( new Uri( this.AzureADGraphAPIResourceUrl ), String.IsNullOrEmpty( this.Domain ) ? this.TenantId : this.Domain ),
                async () =>
                {
                    var token = await AcquireTokenAsyncForApplicationAsync( this.MaxLoginAttempts, this.WaitBetweenLoginAttemptsInMilliseconds );
                    return token;
                },
                null );
        }

        /// <summary>
        /// Creates a GraphServiceClient for calling the Microsoft Graph API.
        /// </summary>
        /// <returns>GraphServiceClient for calling the Microsoft Graph API.</returns>
        public async Task<GraphServiceClient> GetGraphServiceClientAsync()
        {
            // MSAL path: the token is fetched inside the per-request callback, so each request
            // asks MSAL, which can answer from its cache.
            if ( this.UseMsalAuthentication && this.IsMicrosoftGraphAPIUsed )
            {
                return new GraphServiceClient(
                    this.MicrosoftGraphAPIBaseUrl,
                    new DelegateAuthenticationProvider(
                        async ( requestMessage ) =>
                        {
                            var token = await AcquireTokenForGraphRequestAsync();
                            // Append the access token to the request
                            requestMessage.Headers.Authorization = new AuthenticationHeaderValue( "bearer", token );
                        } ) );
            }

            // ADAL path: one token is acquired now, with retries, and the same string is attached
            // to every request sent through the returned client. If every attempt fails, this call
            // throws.
            string token = await AcquireTokenAsyncForApplicationAsync( this.MaxLoginAttempts, this.WaitBetweenLoginAttemptsInMilliseconds );
            return new GraphServiceClient(
                this.MicrosoftGraphAPIBaseUrl,
                new DelegateAuthenticationProvider(
                    async ( requestMessage ) =>
                    {
                        // Append the access token to the request
                        requestMessage.Headers.Authorization = new AuthenticationHeaderValue( "bearer", token );
                    } ) );
        }
    }
}
