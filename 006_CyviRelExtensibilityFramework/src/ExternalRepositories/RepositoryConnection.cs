using System;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Terminologies;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
	/// <summary>
	/// Serves as the primary means for establishing several sessions to an external repository.
	/// </summary>
	public abstract class RepositoryConnection<TConfiguration>
		: MarshalByRefObject
		, IRepositoryConnection
        where TConfiguration : RepositoryConnectorConfiguration
    {
		/// <summary>
		/// A place for storing the connection specific configuration.
		/// </summary>
		private RepositoryConnectionParameters<TConfiguration> Parameters { get; set; }

		/// <summary>
		/// The configuration for this connection.
		/// </summary>
		public TConfiguration Configuration
        {
			get
			{
				return this.Parameters.Configuration;
			}
		}

		/// <summary>
		/// Path on disk for temporary files.
		/// </summary>
		public string TempPath
		{
			get
			{
				return this.Parameters.TempPath;
			}
		}

		/// <summary>
		/// The configured Connection ID.
		/// </summary>
		public string ConnectionId
        {
			get
			{
				return this.Parameters.ConnectionId;
			}
        }

		/// <summary>
		/// The declaration provided by the configuration.
		/// </summary>
		public RepositoryConnectorDeclaration
            Declaration
        {
			get
			{
				return this.Configuration.Declaration;
			}
		}

		/// <summary>
		/// Constructs a new connection.
		/// </summary>
		/// <param name="connectionParameters">The parsed configuration parameters for the connector.</param>
		protected RepositoryConnection(RepositoryConnectionParameters<TConfiguration> connectionParameters)
		{
            // Must be assigned before anything reads Configuration, TempPath or ConnectionId,
            // since those all read through Parameters.
            this.Parameters = connectionParameters;
            // Sessions may be opened only when the connection is enabled and its configuration had
            // no errors. This is decided once at construction, and derived classes may change it
            // later through the protected setter.
            this.CanOpenSessions = connectionParameters.Configuration.Declaration.Enabled
                && false == connectionParameters.HasConfigurationErrors;
		}

		/// <summary>
		/// Gets whether the connection has minimum required proper settings to open sessions.
		/// </summary>
		public bool CanOpenSessions
		{
			get;
			protected internal set;
		}

		/// <summary>
		/// Gets the supported authentications for the dynamically determined authentication settings.
		/// </summary>
		/// <param name="reason">The reason for which the supported authentications are requested. In case of being <see cref="F:CyviRel.Extensibility.ExternalRepositories.AuthenticationReason.SettingsUpdate" />, the informed values are fully applied on the process, including the test of a specified custom URL address.</param>
		/// <returns>
		/// The dynamically determined supported authentications.
		/// </returns>
		public abstract AuthenticationInfoCollection
            GetSupportedAuthentications(
                AuthenticationReason reason
            );

		/// <summary>
		/// The generic information about the connector instance and capabilities of the external repository.
		/// </summary>
		/// <returns>The generic information object for this connection.</returns>
		public abstract ConnectionInfo GetConnectionInfo();

		/// <summary>
		/// The icon of the external repository. The M-Files default icon is displayed if <code>null</code> is returned.
		/// </summary>
		/// <returns>An instance of RepositoryIcon implementation with the icon's PNG content.</returns>
		public abstract RepositoryIcon GetConnectionIcon();

		/// <summary>
		/// Opens a session to the external repository.
		/// </summary>
		/// <param name="sessionInformation">The session parameters in the M-Files side.</param>
		/// <returns>The repository session object.</returns>
		public abstract IRepositorySession Open(
            RepositorySessionInformation sessionInformation
            );

		/// <summary>
		/// Gets the terminology information from the external repository for an authenticated user.
		/// </summary>
		/// <param name="authenticationData">The authentication data for the session.</param>
		/// <returns>The terminology object that provides the means to translate strings between logical identifiers in M-Files and strings understood in the external repository.</returns>
		public abstract ITerminology GetTerminology(
            AuthenticationData authenticationData
            );

		/// <summary>
		/// Sets SupportsIndexingInfo on the given object and leaves every other capability as it
		/// was. Overrides that add capabilities can call this base version to keep that flag.
		/// </summary>
		public virtual void SetConnectionInfoDefaultCapabilities( ConnectionInfo connectionInfo )
		{
			connectionInfo.IndexingCapabilities.SupportsIndexingInfo = true;
		}

	}
}
