using System;
using System.Runtime.Serialization;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
    /// <summary>
    /// This base class is used for holding configuration options for connectors.
    /// This object is used for configuring the system.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    // ReSharper disable once ClassNeverInstantiated.Local
    public class RepositoryConnectorConfiguration : IInstanceConfiguration
    {
        /// <summary>
        /// Indicates if a connector is enabled
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled => this.Declaration?.Enabled == true;

        /// <summary>
        /// Gets the name of the external repository connector.
        /// </summary>
        /// <value>The display name.</value>
        public string DisplayName => this.Declaration?.DisplayName;

        /// <summary>
        /// Gets the description of the external repository connector.
        /// </summary>
        /// <value>The description.</value>
        public string Description => "";

        /// <summary>
        /// The configuration used to recognise the external repository connector.
        /// </summary>
        public RepositoryConnectorDeclaration Declaration => DeclarationData;

        /// <summary>
        /// The configuration used to recognise the external repository connector.
        /// </summary>
        [DataMember(Name = "declaration", Order = 1)]
        [JsonConfEditor(Label = "General Settings")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal RepositoryConnectorDeclarationData DeclarationData { get; set; } = new RepositoryConnectorDeclarationData();
    }

    /// <summary>
    /// This base class is used for holding configuration options for connectors.
    /// This object is used for configuring the system.
    /// </summary>
    /// <typeparam name="TConfig">Data type for custom configuration data.</typeparam>
    [DataContract]
    public class RepositoryConnectorConfiguration<TConfig> :
        RepositoryConnectorConfiguration
        where TConfig : class, new()
    {
        /// <summary>
        /// Gets/sets custom configuration data.
        /// </summary>
        [DataMember(Name = "customConfiguration", Order = 2)]
        [JsonConfEditor(Label = "Connector-Specific Settings")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public TConfig CustomConfiguration { get; set; } = new TConfig();
    }
}
