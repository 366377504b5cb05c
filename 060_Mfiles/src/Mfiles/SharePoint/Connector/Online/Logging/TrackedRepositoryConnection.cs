/*
 * Puts logging and metrics around a SharePointConnection. The constructor sets up logging under
 * the connection's display name. Open, CreateDeltaCrawler and CreateFullCrawler each run inside a
 * logging scope that describes the session's authorization and inside a metric tracker for the
 * connector. A returned session is wrapped in TrackedGroupCollectingRepositorySession, and a
 * returned crawler in ExceptionLoggingCrawlerExtended and then in TrackedCrawler. Terminology,
 * authentication options, connection info, the icon and crawl permission are passed straight to
 * the wrapped connection. The casts to the wrapping interfaces throw InvalidCastException when the
 * wrapped connection returns an object that does not implement them.
 */
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using CyviRel.Logging;
using CyviRel.Logging.Wrappers;

namespace Mfiles.SharePoint.Connector.Online.Logging
{
    public class TrackedRepositoryConnection : RepositoryConnection<RepositoryConnectorConfiguration<Configuration>>, ICustomCrawling
    {
        private SharePointConnection instance;
        /// <summary>
        /// Display name taken from the connection declaration; used in the logging info, the metric
        /// input and every wrapper created here.
        /// </summary>
        private string connectionName;

        public TrackedRepositoryConnection(
                RepositoryConnectionParameters<RepositoryConnectorConfiguration<Configuration>> connectionParameters, SharePointConnection sharePointConnection)
            : base(connectionParameters)
        {
            connectionName = connectionParameters.Configuration.Declaration.DisplayName;
            // Logging is set up once per connection, before any session or crawler exists.
            MfLogManager.InitializeLoggingForNewConnection(new ConnectionLoggingInfo(connectionName));
            instance = sharePointConnection;
        }

        public override IRepositorySession Open(RepositorySessionInformation sessionInformation)
        {
            // Both using blocks are disposed as soon as Open returns, so the scope and the
            // tracking cover only creation of the session, not its later use.
            using (new LoggingScope(CreateConnectionLoggingInfo(sessionInformation)))
            using (new MetricTracker().StartTracking(new InputInfo("Connector", connectionName)))
            {
                return new TrackedGroupCollectingRepositorySession(
                    (Mfiles.Connectors.Wrapping.IConnectorGroupCollectingRepositorySession)instance.Open(sessionInformation), connectionName, sessionInformation);
            }
        }

        public override CyviRel.Extensibility.Terminologies.ITerminology GetTerminology(CyviRel.Extensibility.Authentication.AuthenticationData authenticationData)
        {
            return instance.GetTerminology(authenticationData);
        }

        public override CyviRel.Extensibility.Authentication.AuthenticationInfoCollection GetSupportedAuthentications(AuthenticationReason reason)
        {
            return instance.GetSupportedAuthentications(reason);
        }

        public override ConnectionInfo GetConnectionInfo()
        {
            return instance.GetConnectionInfo();
        }

        public override RepositoryIcon GetConnectionIcon()
        {
            return instance.GetConnectionIcon();
        }

        public bool IsCrawlingAllowed(string instanceName)
        {
            return instance.IsCrawlingAllowed(instanceName);
        }

        public IDeltaCrawler CreateDeltaCrawler(RepositorySessionInformation sessionInformation)
        {
            using (new LoggingScope(CreateConnectionLoggingInfo(sessionInformation)))
            using (new MetricTracker().StartTracking(new InputInfo("Connector", connectionName)))
            {
                var crawlerToTrack = (Mfiles.Connectors.Wrapping.IConnectorCrawler)instance.CreateDeltaCrawler(sessionInformation);
                // The same scope and tracker pattern as in Open, so only creation of the crawler
                // is tracked here.
                return CreatedTrackedCrawler(crawlerToTrack, sessionInformation);
            }
        }

        public IFullCrawler CreateFullCrawler(RepositorySessionInformation sessionInformation)
        {
            using (new LoggingScope(CreateConnectionLoggingInfo(sessionInformation)))
            using (new MetricTracker().StartTracking(new InputInfo("Connector", connectionName)))
            {
                var crawlerToTrack = (Mfiles.Connectors.Wrapping.IConnectorCrawler)instance.CreateFullCrawler(sessionInformation);
                return CreatedTrackedCrawler(crawlerToTrack, sessionInformation);
            }
        }

        private Mfiles.Connectors.Wrapping.IConnectorCrawler CreatedTrackedCrawler(Mfiles.Connectors.Wrapping.IConnectorCrawler crawlerToTrack, 
            RepositorySessionInformation sessionInformation)
        {
            // The exception-logging wrapper sits directly on the crawler and TrackedCrawler wraps
            // it, so callers reach TrackedCrawler first.
            crawlerToTrack = new ExceptionLoggingCrawlerExtended(crawlerToTrack);
            crawlerToTrack = new TrackedCrawler(crawlerToTrack, connectionName, sessionInformation);
            return crawlerToTrack;
        }

        private ConnectionLoggingInfo CreateConnectionLoggingInfo(RepositorySessionInformation sessionInformation)
        {
            // Nullable, so the fallback below can take over when the chosen factory gives no
            // value.
            ConnectionLoggingInfo? c = null;
            // Without authentication data, the configured app principal client id identifies the
            // session in the logs.
            if (sessionInformation.AuthenticationData == null)
            {
                string clientID = instance.Configuration.CustomConfiguration.AppPrincipalSettings.ClientId;
                c = ConnectionLoggingInfo.CreateForAppOnlyPrincipalAuthorizedSession(connectionName, 
                    sessionInformation.AuthenticationReason, clientID);
            }
            else
            {
                // User sessions are described by their authentication provider; the last argument
                // is passed as null.
                c = ConnectionLoggingInfo.CreateForUserAuthorizedSession(connectionName, sessionInformation.AuthenticationReason, 
                    sessionInformation.AuthenticationData.AuthenticationProvider, null);
            }
            // When the chosen factory gives no value, FromSessionInfo builds the logging info from
            // the raw session information.
            if (!c.HasValue)
            {
                c = ConnectionLoggingInfo.FromSessionInfo(connectionName, sessionInformation);
            }
            return c.Value;
        }
    }
}
