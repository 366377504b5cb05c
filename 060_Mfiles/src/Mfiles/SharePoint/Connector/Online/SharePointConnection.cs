/*
 * Connects the repository framework to a SharePoint Online site: it offers the authentication
 * methods, opens sessions and builds the full and delta crawlers. Every session and crawler starts
 * from CreateSharePointClient, which turns the session's authentication data or the app-principal
 * settings into a client-context builder and a matching factory complex. Authentication
 * descriptors, the Graph client and the known-security-group map are lazy and held by the
 * connection, so each is built once and then shared by every later session and crawler. When the
 * connection may not open sessions, the constructor sets up only the two authentication
 * descriptors.
 */
namespace Mfiles.SharePoint.Connector.Online
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using CyviRel.Extensibility.Authentication;
    using static CyviRel.Extensibility.ExternalRepositories.AuthenticationReason;
    using CyviRel.Extensibility.ExternalRepositories.Exceptions;
    using CyviRel.Extensibility.ExternalRepositories;
    using Mfiles.SharePoint.Connector.Core;
    using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;
    using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers;
    using Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper;
    using Mfiles.SharePoint.Connector.Core.Factories;
    using Mfiles.SharePoint.Connector.Core.Pools;
    using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
    using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
    using Mfiles.SharePoint.Connector.Online.ConnectorOperations.TokenHelper;
    using Mfiles.SharePoint.Connector.Online.DeltaCrawler;
    using Mfiles.SharePoint.Connector.Online.DeltaCrawler.FolderCrawler;
    using Mfiles.SharePoint.Connector.Online.ExceptionHandling;
    using Mfiles.SharePoint.Connector.Online.VaultAccess;
    using CyviRel.Logging;
    using Azure.Identity;

    using CyviRel.Extensibility.Framework.ExternalRepositories;
    using IGraphClient = ConnectorOperations.IGraphClient;

    public class SharePointConnection : RepositoryConnection<RepositoryConnectorConfiguration<Configuration>>,
        CyviRel.Extensibility.ExternalRepositories.ICustomCrawling
    {
        /// <summary>
        /// Null when no Graph client is given; callers use ?.Value, so the Graph client is created
        /// on first use and then reused.
        /// </summary>
        private Lazy<IGraphClient> _graphClient;

        private readonly IUserGroupCollector _userGroupCollector;
        private readonly string _siteRealm;
        private readonly ConnectionPool<ClientContextWithThrottlingSupport> _clientContextPool;
        
        /// <summary>
        /// Built on first access from the configured security groups and left null when the
        /// connection has no Azure AD awareness.
        /// </summary>
        private Lazy<Dictionary<string, string>> KnownSecurityGroups { get; set; }
        private bool? HasAzureAdAwareness { get; set; }

        /// <summary>
        /// Keyed by authentication provider name; each AuthenticationInfo is created on first use
        /// and cached for the connection's lifetime.
        /// </summary>
        private Dictionary<string, Lazy<AuthenticationInfo>> _authInfoDictionary = new Dictionary<string, Lazy<AuthenticationInfo>>();

        public SharePointConnection(
            RepositoryConnectionParameters<RepositoryConnectorConfiguration<Configuration>> connectionParameters,
            string siteRealm,
            IUserGroupCollector userGroupCollector,
            Lazy<IGraphClient> graphClient,
            bool? hasAzureAdAwareness,
            ConnectionPool<ClientContextWithThrottlingSupport> clientContextPool)
            : base(connectionParameters)
        {
            // Only a connection that may open sessions needs the collaborators below, so only that
            // path checks them for null.
            if (this.CanOpenSessions)
            {
                this._userGroupCollector = userGroupCollector ?? throw new ArgumentNullException(nameof(userGroupCollector));
                this._siteRealm = siteRealm ?? throw new ArgumentNullException(nameof(siteRealm));
                this.HasAzureAdAwareness = hasAzureAdAwareness;

                // Reading .Value throws InvalidOperationException when hasAzureAdAwareness is
                // null, so a session-capable connection must be told its awareness explicitly.
                if (this.HasAzureAdAwareness.Value && graphClient == null)
                    throw new ArgumentNullException(nameof(graphClient));

                // Applies the delta-crawling cool-down to the configuration before any crawler
                // reads ChangeCoolDown.
                this.Configuration.CustomConfiguration.AddDeltaCrawlingCoolDown(this.Configuration);

                Lazy<AuthenticationInfo> basicAuthenticationInfo = new Lazy<AuthenticationInfo>(
                    () => AuthenticationInfoFactory.CreateBasicAuthenticationInfo());
                this._authInfoDictionary.Add("CyviRel.AuthenticationProviders.Basic", basicAuthenticationInfo);

                // The lambda reads _siteRealm, which is assigned above, so the OAuth descriptor
                // gets the validated realm whenever it is first built.
                Lazy<AuthenticationInfo> oauthAuthenticationInfo = new Lazy<AuthenticationInfo>(
                    () => AuthenticationInfoFactory.CreateOAuthAuthenticationInfo(
                        this.Configuration.CustomConfiguration, this._siteRealm));
                this._authInfoDictionary.Add("CyviRel.AuthenticationProviders.OAuth", oauthAuthenticationInfo);
                

                this._graphClient = graphClient;
                
                // Without Azure AD awareness there is nothing to map, and FactoryComplex later
                // receives null through KnownSecurityGroups?.Value.
                this.KnownSecurityGroups = !this.HasAzureAdAwareness.Value 
                    ? null 
                    : new Lazy<Dictionary<string, string>>(
                        () => this.InitializeKnownSecurityGroups());

                this._clientContextPool = clientContextPool ?? throw new ArgumentNullException(nameof(clientContextPool));

            }
            else
            {
                // This path assigns only the descriptors, so GetSupportedAuthentications still
                // works while sessions are not allowed.
                Lazy<AuthenticationInfo> basicAuthenticationInfo = new Lazy<AuthenticationInfo>(
                    () => AuthenticationInfoFactory.CreateBasicAuthenticationInfo());
    
                this._authInfoDictionary.Add("CyviRel.AuthenticationProviders.Basic", basicAuthenticationInfo);
                // _siteRealm is never assigned on this path, so the lambda captures the siteRealm
                // parameter directly.
                Lazy<AuthenticationInfo> oauthAuthenticationInfo = new Lazy<AuthenticationInfo>(
                    () => AuthenticationInfoFactory.CreateOAuthAuthenticationInfo(
                        this.Configuration.CustomConfiguration, siteRealm));
                this._authInfoDictionary.Add("CyviRel.AuthenticationProviders.OAuth", oauthAuthenticationInfo);
            }
        }

        /// <summary>
        /// Builds a delta crawler whose collectors all share one client and one factory complex,
        /// wrapped so that its exceptions pass through the connector's exception handling.
        /// </summary>
        public IDeltaCrawler CreateDeltaCrawler(RepositorySessionInformation repositorySessionInformation)
        {
            if (!CanOpenSessions)
                throw new ConnectorException("Cannot create delta crawler, because opening sessions for current connection instance is not allowed.");

            // CreateSharePointClient also returns the factory complex, which is passed on to the
            // object-data collector, the folder sources and the crawler itself.
            IRepositorySessionInformationAdaptor sessionInformation = new RepositorySessionInformationAdaptor(repositorySessionInformation);
            var client = this.CreateSharePointClient(sessionInformation, out IFactoryComplex factoryComplex);

            var configuration = this.Configuration.CustomConfiguration;

            // The same set goes to ObjectVersionDataCollector and ChangeCollector, so the document
            // libraries one of them records are seen by the other.
            HashSet<Guid> documentLibrariesToIterate = new HashSet<Guid>();

            var siteConnectorIdentityFactory = new ConnectorIdentityFactory(client.Root.Value);
            var changedObjectCollectionSessionFactory = new ChangedObjectCollectionSessionFactory(HasAzureAdAwareness.Value);
            var objectVersionDataCollector = new ObjectVersionDataCollector(
                    siteConnectorIdentityFactory,
                    changedObjectCollectionSessionFactory,
                    factoryComplex.ObjectDataFactory, client, documentLibrariesToIterate, configuration.Filtering.CreateBlackList()
            );
            var siteChangeCollector = new SiteChangeCollector(client);
            var changeCollector = new ChangeCollector(client, siteChangeCollector, documentLibrariesToIterate);
            var nodesToCrawlCollector = new NodesToCrawlCollector(changeCollector, objectVersionDataCollector, client.RootWebId);
            // Called with whatever client the crawler passes, and each call creates a new
            // operation context, so folder sources do not share context state.
            Func<ISharePointClientOnline, IFolderContentsForIndexing> folderContentCollector =
                onlineClient => new FolderContentSource(
                    onlineClient.GetNewOperationContext(_graphClient?.Value, factoryComplex),
                    Declaration.AclOptions.NamedAclUsage);
            // ChangeRetention is a count of days; for example, 30 becomes a 30-day TimeSpan.
            var changeRetention = TimeSpan.FromDays(configuration.Indexing.ChangeRetention);
            var changeCoolDown = configuration.ChangeCoolDown;
            var deltaCrawler = new SharePointDeltaCrawler(client, _graphClient?.Value, changeRetention,
                objectVersionDataCollector, changeCollector, changeCoolDown, 
                Declaration.AclOptions.NamedAclUsage, factoryComplex, nodesToCrawlCollector,folderContentCollector);
            return new ExceptionHandlingConnectorCrawler(deltaCrawler);
        }

        /// <summary>
        /// Builds the client and folder-content source the same way as the delta crawler, but
        /// crawls folders with SharePointFolderCrawler and no change collectors.
        /// </summary>
        public IFullCrawler CreateFullCrawler(RepositorySessionInformation repositorySessionInformation)
        {
            IRepositorySessionInformationAdaptor sessionInformation = new RepositorySessionInformationAdaptor(repositorySessionInformation);
            var client = this.CreateSharePointClient(sessionInformation, out IFactoryComplex factoryComplex);
            Func<ISharePointClientOnline, IFolderContentsForIndexing> folderContentCollector = onlineClient => new FolderContentSource(onlineClient.GetNewOperationContext(_graphClient?.Value, factoryComplex), 
                Declaration.AclOptions.NamedAclUsage);
            var fullCrawler = new SharePointFolderCrawler(client, folderContentCollector, false);
            return new ExceptionHandlingConnectorCrawler(fullCrawler);
        }

        public override RepositoryIcon GetConnectionIcon()
        {
            return IconManager.IconDictionary[IconManager.Icons.SPOnline];
        }

        public override ConnectionInfo GetConnectionInfo()
        {
            // The root identifier string is returned exactly as written, together with the name of
            // the online icon.
            return new ConnectionInfo("__ROOT__|__ROOT__|F", IconManager.Icons.SPOnline.ToString());
        }

        /// <summary>
        /// Returns an empty collection when the app principal authorizes sessions for this reason,
        /// since the user then supplies no credentials; otherwise it returns exactly one
        /// descriptor.
        /// </summary>
        public override AuthenticationInfoCollection GetSupportedAuthentications(AuthenticationReason authenticationReason)
        {
            var supportedAuthentications = new AuthenticationInfoCollection();
            if (!Configuration.CustomConfiguration.AppPrincipalSettings.ShallUseAppPrincipalForSessionAuthorization(authenticationReason))
            {
                // OAuth is offered only when it is enabled and a new repository connection is
                // being opened; every other reason falls back to basic authentication.
                if (Configuration.CustomConfiguration.EnableOauth &&
                    authenticationReason == AuthenticationReason.OpenNewRepositoryConnection)
                    supportedAuthentications.Add(this._authInfoDictionary["CyviRel.AuthenticationProviders.OAuth"].Value);
                else
                    supportedAuthentications.Add(_authInfoDictionary["CyviRel.AuthenticationProviders.Basic"].Value);

            }


            return supportedAuthentications;
        }

        public override CyviRel.Extensibility.Terminologies.ITerminology GetTerminology(AuthenticationData authenticationData)
        {
            // This connection supplies no terminology, whatever authentication data is passed.
            return null;
        }

        public bool IsCrawlingAllowed(string instanceName)
        {
            // The instance name is ignored; crawling is allowed exactly when sessions can be
            // opened.
            return CanOpenSessions;
        }

        public override IRepositorySession Open(RepositorySessionInformation repositorySessionInformation)
        {
            try
            {
                if (!this.CanOpenSessions)
                    throw new ConnectorException($"Opening sessions for current connection instance is not allowed.");

                IRepositorySessionInformationAdaptor sessionInformation = new RepositorySessionInformationAdaptor(repositorySessionInformation);
                var client = this.CreateSharePointClient(sessionInformation, out IFactoryComplex factoryComplex);
                // The session gets the Graph client only when one was given, and it shares the
                // factory complex built for this client.
                var session = new RepositorySession(client, this.Configuration, _graphClient?.Value, factoryComplex);
                return new ExceptionHandlingRepositorySession(session);
            }
            catch (Exception e)
            {
                // Logs at debug level, then rethrows with throw; so the caller sees the original
                // exception and stack trace.
                MfLog.Debug("Failed to create repository session: message: " + e.Message + "; Error Stack: " + e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Picks how the client authenticates from the app-principal settings and the session's
        /// authentication data, then builds the factory complex that maps principals for this
        /// client.
        /// </summary>
        private SharePointClientOnline CreateSharePointClient(IRepositorySessionInformationAdaptor sessionInformation, out IFactoryComplex factoryComplex)
        {
            Configuration customConfiguration = this.Configuration.CustomConfiguration;

            string siteUrl = customConfiguration.Location;
            // The authority part of the site URL is the host, plus the port if one is given, and
            // it is passed to the app-only token collector; Location must be an absolute URL or
            // the Uri constructor throws.
            var domain = new Uri(siteUrl, UriKind.Absolute).Authority;

            bool useAppPrincipalForSessionAuthorization =
                customConfiguration.AppPrincipalSettings.ShallUseAppPrincipalForSessionAuthorization(sessionInformation.AuthenticationReason);
            Func<ITokenCollector, IClientContextBuilder<ClientContextWithThrottlingSupport>> clientContextBuilderFactory = null;
            Func<IAuthenticationDataStore, IAuthenticationDataUpdater> authenticationDataUpdaterFactory = null;

            // The app principal wins even when user authentication data is present; with no data
            // and no app principal, authentication fails at once.
            if (sessionInformation.AuthenticationData == null || useAppPrincipalForSessionAuthorization)
            {
                if (!useAppPrincipalForSessionAuthorization)
                    throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.AuthenticationFailedException();

                // The token collector passed in is not used here, because app-only tokens come
                // from the certificate credential; no authentication-data updater is set on this
                // path.
                clientContextBuilderFactory = (tokenCollector =>
                {
                    // This runs inside the builder factory, so the certificate is loaded and its
                    // expiry is checked each time a builder is requested, not once per connection.
                    var accessTokenCollector = CreateAppOnlyTokenCollector(customConfiguration.AppPrincipalSettings, domain, this.Configuration.DisplayName);
                    return new ClientContextBuilderWithTokenAuthorization(siteUrl, accessTokenCollector);
                });
            }

            else
            {
                var authenticationData = sessionInformation.AuthenticationData;
                // The provider name chooses both the builder and the updater that writes refreshed
                // authentication data back through the matching descriptor.
                switch (authenticationData.AuthenticationProvider)
                {
                    case "SharePoint Basic":
                        authenticationDataUpdaterFactory =
                            (authenticationDataStore =>
                            {
                                AuthenticationInfo basicAuthInfo =
                                    _authInfoDictionary["CyviRel.AuthenticationProviders.Basic"].Value;
                                return new AuthenticationDataUpdater(authenticationDataStore, basicAuthInfo);
                            });

                        // Basic authentication sends the stored user name and password together
                        // with the site realm.
                        clientContextBuilderFactory = (tokenCollector =>
                            new ClientContextBuilderWithCredentials(
                                authenticationData.Username, 
                                authenticationData.Password, 
                                siteUrl,
                                this._siteRealm));
                        break;
                    
                    // Both OAuth provider names share the OAuth descriptor and token-based
                    // authorization.
                    case "SharePoint OAuth":
                    case "Azure AD OAuth":
                        authenticationDataUpdaterFactory = (authenticationDataStore =>
                        {
                            AuthenticationInfo authenticationInfo = this._authInfoDictionary["CyviRel.AuthenticationProviders.OAuth"].Value;
                            return new AuthenticationDataUpdater(authenticationDataStore, authenticationInfo);
                        });
                        clientContextBuilderFactory = tokenCollector =>
                        {
                            var accessTokenCollector = CreateUserAccessTokenCollector(sessionInformation, tokenCollector);
                            return new ClientContextBuilderWithTokenAuthorization(siteUrl, accessTokenCollector);
                        };
                        break;
                    default:
                        // Any other provider name stops client creation before a client is made.
                        throw new ArgumentException(
                            $"The authentication provider {sessionInformation.AuthenticationData.AuthenticationProvider} is not supported by this connector.");
                }
            }

            var client = new SharePointClientOnline(customConfiguration, sessionInformation, this._clientContextPool, clientContextBuilderFactory, authenticationDataUpdaterFactory);

            // Only set when the connection has Azure AD awareness; it asks the client for a
            // principal's Azure AD object id and returns null when the client has none.
            Func<int, string> getAadObjectId = null;
            if (this.HasAzureAdAwareness.Value)
            {
                getAadObjectId = (int principalIdOnSite) =>
                {
                    string aadObjectId;
                    if (client.TryGetAadObjectId(principalIdOnSite, out aadObjectId))
                        return aadObjectId;
                    return null;
                };
            }
            // Reading KnownSecurityGroups?.Value on the first client creation runs
            // InitializeKnownSecurityGroups once; later clients reuse that map.
            factoryComplex = FactoryComplex.FromConfiguration(customConfiguration, KnownSecurityGroups?.Value, getAadObjectId);

            return client;
        }

        /// <summary>
        /// Turns the OAuth descriptor into a token-collector configuration, adding the configured
        /// client secret.
        /// </summary>
        private IAccessTokenCollector CreateUserAccessTokenCollector(IRepositorySessionInformationAdaptor sessionInformation, ITokenCollector tokenCollector)
        {
            var authInfos = new AuthenticationInfoCollection();
            authInfos.Add(this._authInfoDictionary["CyviRel.AuthenticationProviders.OAuth"].Value);

            var dictionary = AuthenticationInfoFactory.GetAccessTokenCollectorConfiguration(authInfos, this.Configuration.CustomConfiguration.OAuthAuthorization.ClientSecret);

            // Tokens are stored per realm and per client id taken from that configuration; the
            // false flag marks the storage as not app-only, unlike the true passed in
            // CreateAppOnlyTokenCollector.
            var tokenStorage = new TokenStorage(this._siteRealm, dictionary["client_id"], false);

            return new UserAccessTokenCollector(tokenCollector, tokenStorage, dictionary);
        }

        /// <summary>
        /// Builds a certificate-based app-only token collector and writes a Windows event when the
        /// certificate has expired or will expire soon.
        /// </summary>
        private IAccessTokenCollector CreateAppOnlyTokenCollector(ApplicationAuthorizationSettings appPrincipalSettings, string domain, string connectionName)
        {
            var tokenStorage = new TokenStorage(this._siteRealm, appPrincipalSettings.ClientId, true);
            
            // Load the certificate used for the app-only authorization.
            var appOnlyCertificate = CertificateLoader.LoadCertificate(appPrincipalSettings);
            // Check if the certificate is valid or will expire soon.
            if (appOnlyCertificate.NotAfter < DateTimeOffset.UtcNow)
            {
                // An expired certificate is reported as an error, but the credential below is
                // still created with it.
                var message =
                    "The certificate used for the application authorization has expired. The connection with the " +
                    $"display name \"{connectionName}\" will no longer operate correctly. Update the certificate with the " +
                    $"thumbprint \"{appOnlyCertificate.Thumbprint}\" in Azure AD and in the M-Files connector " +
                    "configuration as soon as possible.";

                // Writing with Source set requires that event source to exist or be creatable, or
                // the write throws.
                using (var log = new EventLog("Application"))
                {
                    log.Source = "M-Files Connector for SharePoint Online";
                    log.WriteEntry(message, EventLogEntryType.Error, 3);
                }
            }
            else
            {
                // The remaining time uses whole days in the message; for example, 13 days and 20
                // hours prints as 13 days.
                var expireIn = appOnlyCertificate.NotAfter - DateTimeOffset.UtcNow;
                // Only a certificate with less than 14 days left raises the warning; more than
                // that produces no event.
                if (expireIn < TimeSpan.FromDays(14))
                {
                    var message =
                        $"The certificate used for the application authorization will expire after {expireIn.Days} days. " +
                        $"If the certificate expires, the connection with the display name \"{connectionName}\" will no " +
                        "longer operate correctly. Update the certificate with the thumbprint " +
                        $"\"{appOnlyCertificate.Thumbprint}\" in Azure AD and in the M-Files connector configuration as " +
                        "soon as possible.";

                    using (var log = new EventLog("Application"))
                    {
                        log.Source = "M-Files Connector for SharePoint Online";
                        log.WriteEntry(message, EventLogEntryType.Warning, 3);
                    }
                }
            }
            // Tokens are requested from the Azure public cloud authority.
            TokenCredentialOptions options = new TokenCredentialOptions
            {
                AuthorityHost = AzureAuthorityHosts.AzurePublicCloud
            };
            // The site realm is passed as the tenant id of the client-certificate credential.
            var appOnlyCredential = new ClientCertificateCredential(
                this._siteRealm,
                appPrincipalSettings.ClientId,
                appOnlyCertificate, options);

            var appOnlyTokenCollector = new AppOnlyAccessTokenCollector(appPrincipalSettings.ClientId, appOnlyCredential,
                tokenStorage, domain, this._siteRealm);
            
            return appOnlyTokenCollector;
        }

        /// <summary>
        /// Maps each configured claim to the name of its internal user group, and does so once
        /// through the lazy KnownSecurityGroups.
        /// </summary>
        private Dictionary<string, string> InitializeKnownSecurityGroups()
        {
            var dictionary = new Dictionary<string, string>();

            foreach (var securityGroup in this.Configuration.CustomConfiguration.KnownSecurityGroups)
            {
                // Any exception from the lookup or from Add, including a claim already in the map,
                // is caught, so one bad entry is skipped and the first entry for a claim is kept.
                try
                {
                    var internalUserGroupName = this._userGroupCollector.FindInternalUserGroupName(securityGroup.UserGroupID);
                    dictionary.Add(securityGroup.Claim, internalUserGroupName);
                }
                catch
                {
                    var message = $"The internal user group \"{securityGroup.UserGroupID}\" that was specified for the " +
                        $"known security group \"{securityGroup.Claim}\" cannot be found in M-Files. Review the " +
                        "configuration of the \"List of Known Security Groups\" setting.\n";
                    // A warning is written for each skipped entry, and the groups that were
                    // resolved are still returned.
                    using (var log = new EventLog("Application"))
                    {
                        log.Source = "M-Files Connector for SharePoint Online";
                        log.WriteEntry(message, EventLogEntryType.Warning, 3);
                    }
                }
            }

            // When no security group resolves, the map is empty but not null.
            return dictionary;
        }
    }
}
