/*
 * Creates the network folder connection and opens sessions from it. The constructor sets up
 * diagnostics and builds LocationSettings only when CanOpenSessions is true. Open checks that flag
 * again, resolves credentials against those settings, picks a temporary path and passes everything
 * to a new NetworkFolderSession. The remaining overrides return fixed data: a single basic
 * authentication option, no terminology, connection capabilities and an icon.
 */
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.Extensibility.Terminologies;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration;
using System.Threading;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	public class NetworkFolderConnection : RepositoryConnection<RepositoryConnectorConfiguration<ConfigurationRoot>>
	{
		public ConnectorDiagnostics ConnectorDiagnostics { get; }

		public CancellationToken StopToken { get; }

		public IApplicationContext ApplicationContext { get; set; }

		/// <summary>
		/// Stays null when CanOpenSessions was false at construction; Open throws before reading it
		/// in that case.
		/// </summary>
		public LocationSettings LocationSettings { get; set; }

		public NetworkFolderConnection(
			IApplicationContext applicationContext,
			RepositoryConnectionParameters<RepositoryConnectorConfiguration<ConfigurationRoot>> connectionParameters,
			CancellationToken stopToken ) : base( connectionParameters )
		{
			StopToken = stopToken;
			ApplicationContext = applicationContext;
			this.ConnectorDiagnostics = new ConnectorDiagnostics( connectionParameters.Configuration, connectionParameters.TempPath );
			this.ConnectorDiagnostics.ReportDomainAndForestDiagnostics();

			// Prepare a location settings if sessions can be opened later on.
			if ( this.CanOpenSessions )
				this.LocationSettings = new LocationSettings( connectionParameters.Configuration );
		}

		public override IRepositorySession Open( RepositorySessionInformation sessionInformation )
		{
			ConnectorDiagnostics.ReportText( "Opening a new connection." );

			if ( !CanOpenSessions )
				throw new ConnectorException( default( ErrorType ), $"The network folder session could not be established. The connection \"{Configuration.Declaration.DisplayName}\" is disabled or has invalid configuration." );

			// Credentials are resolved for each Open from that session's authentication data,
			// checked together with the configured locations.
			Credentials credentials = Configuration.CustomConfiguration.ValidateAndResolve( sessionInformation.AuthenticationData, LocationSettings );

			var tempPathForSession = this.TempPath;
			// A non-empty configured PathForTemporaryFiles replaces the connection's TempPath; a
			// null or empty value keeps TempPath.
			if ( string.IsNullOrEmpty( Configuration.CustomConfiguration.PathForTemporaryFiles ) == false )
			{
				tempPathForSession = Configuration.CustomConfiguration.PathForTemporaryFiles;
			}

			// The session gets this connection's own LocationSettings, ConnectorDiagnostics and
			// StopToken objects, so every session opened here shares them.
			NetworkFolderSession session = new NetworkFolderSession( ApplicationContext, Configuration, credentials, tempPathForSession, ConnectorDiagnostics, LocationSettings, StopToken );
			ConnectorDiagnostics.ReportText( "Opening a new connection succeeded." );
			return session;
		}

		public override ITerminology GetTerminology( AuthenticationData authenticationData )
		{
			// No terminology file needed, user doing integration will define metadata that they want to use.
			return null;
		}

		public override AuthenticationInfoCollection GetSupportedAuthentications( AuthenticationReason reason )
		{
			// The same single basic authentication entry is returned whatever the reason argument
			// is.
			var defaultAuthentication = new BasicAuthenticationInfo( ConfigurationRoot.AuthenticationProviderName );
			var authenticationInfoCollection = new AuthenticationInfoCollection();
			authenticationInfoCollection.Add( defaultAuthentication );

			return authenticationInfoCollection;
		}

		public override ConnectionInfo GetConnectionInfo()
		{
			var connectionInfo = new ConnectionInfo( "D:", "network-folder" );
			this.SetConnectionInfoDefaultCapabilities( connectionInfo );
			// Set after SetConnectionInfoDefaultCapabilities so these two values override whatever
			// the defaults assign.
			connectionInfo.AccountCapabilities.AnyAccountCanFetchAllPermissions = true;
			connectionInfo.FilteringCapabilities = FilteringCapabilities.OnObjectTypeLevel;
			return connectionInfo;
		}

		public override RepositoryIcon GetConnectionIcon()
		{
			var image = Properties.Resources.network_folder;
			return new RepositoryIcon( "network-folder", image );
		}
	}

}
