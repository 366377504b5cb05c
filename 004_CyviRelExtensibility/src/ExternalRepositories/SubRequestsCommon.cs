using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Connection info.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class ConnectionInfo
    {
        /// <summary>
        /// ID of the root folder.
        /// </summary>
        /// <remarks>
        /// Root folder is the folder in an external repository that acts as the root for the repository as seen from the M-Files users.
        /// </remarks>
        [System.Runtime.Serialization.DataMember]
        public string RootFolderId { get; set; }

        /// <summary>
        /// Icon ID to be displayed for the connection.
        /// </summary>
        /// <remarks>
        /// <para>When all the external locations in an M-Files vault use the same icon, the vault (and its external locations) appear with the icon in the Explorer pane in M-Files Desktop. For this setup, the icon ID must be the same as the one in the <c>ConnectorType.IconId</c> of the connector manifest.</para>
        /// <para>When the icon in an external location is different from the one used for the vault (and that is different from all external locations that use other than the default connector icon), the icon of the external location is displayed instead of the icon set for the vault.</para>
        /// </remarks>
        [System.Runtime.Serialization.DataMember]
        public string IconId { get; set; }

        /// <summary>
        /// Capabilities that relate to filtering queries with .NET Expressions.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [System.ComponentModel.EditorBrowsable( System.ComponentModel.EditorBrowsableState.Never )]
        public FilteringCapabilities FilteringCapabilities { get; set; }

        /// <summary>
        /// Capabilities that relate to the MultipleLocation.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [System.ComponentModel.EditorBrowsable( System.ComponentModel.EditorBrowsableState.Never )]
        public MultipleLocationCapabilities MultipleLocationCapabilities { get; set; }

        /// <summary>
        /// Capabilities that relate to accounts and their management.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public AccountCapabilities AccountCapabilities { get; set; } = new AccountCapabilities();

        /// <summary>
        /// Capabilities that handle object permissions.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [System.ComponentModel.EditorBrowsable( System.ComponentModel.EditorBrowsableState.Never )]
        public PermissionsCapabilities PermissionsCapabilities { get; set; } = new PermissionsCapabilities();

        /// <summary>
        /// Options related to the folder crawler.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public ConnectionFolderCrawlerOptions FolderCrawlerOptions { get; set; } = new ConnectionFolderCrawlerOptions();

        /// <summary>
        /// Indexing capabilities
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public IndexingCapabilities IndexingCapabilities { get; set; } = new IndexingCapabilities();

        /// <summary>
        /// Capability properties start with defaults from their initializers, and
        /// FilteringCapabilities and MultipleLocationCapabilities start as null.
        /// </summary>
        public ConnectionInfo( string rootFolderId, string connectorIconId )
        {
            RootFolderId = rootFolderId;
            IconId = connectorIconId;
        }

        /// <summary>
        /// DataContract deserialization skips constructors and initializers, so AccountCapabilities
        /// would stay null if the stream omits it. This runs before members are read, and a value
        /// in the stream then replaces the default.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializing]
        private void SetValuesOnDeserializing(System.Runtime.Serialization.StreamingContext context)
        {
            // Make sure that this is not null. This may be the case if the older Connector targets are opened with a
            // newer version of the Connector.
            if (this.AccountCapabilities == null)
                this.AccountCapabilities = new AccountCapabilities();
        }
    }

    /// <summary>
    /// Repository connection information sent during authentication.
    /// </summary>
    [Serializable]
    public class RepositorySessionInformation
    {
        /// <summary>
        /// Only the framework creates this; all values are read-only afterwards.
        /// </summary>
        protected internal RepositorySessionInformation( CyviRel.Extensibility.Authentication.AuthenticationData authData, AuthenticationReason authenticationReason, IAuthenticationDataStore authDataStore, CyviRelUserInfo cyvirelUser )
        {
            AuthenticationData = authData;
            AuthenticationDataStore = authDataStore;
            CyviRelUser = cyvirelUser;
            AuthenticationReason = authenticationReason;
        }

        /// <summary>
        /// Get the reason why the user is being authenticated.
        /// </summary>
        public AuthenticationReason AuthenticationReason { get; }

        /// <summary>
        /// Get authentication data that may help with connecting.
        /// </summary>
        public CyviRel.Extensibility.Authentication.AuthenticationData AuthenticationData { get; }

        /// <summary>
        /// Get data store for repository specific authentication data.
        /// </summary>
        public IAuthenticationDataStore AuthenticationDataStore { get; }

        /// <summary>
        /// Gets the information on the M-Files user that is currently logged-in.
        /// </summary>
        public CyviRelUserInfo CyviRelUser { get; }
    }
}
