using System;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;

namespace CyviRel.Extensibility.Framework.IntelligenceServices {
    /// <summary>
    /// Base class for plattform intelligence components, where the configuration
    /// is part of a JSON configuration parameter.
    /// </summary>
    /// <typeparam name="TConfig"></typeparam>
    public abstract class ConfigurableIntelligenceComponent<TConfig> : ApplicationExtensionImpl, IIntelligenceComponent where TConfig : class, IIntelligenceComponentConfiguration
	{
        /// <summary>
        /// Unique instance ID for the component.
        /// </summary>
        /// <remarks>Each component that is instantiated by the relevant intelligence service
        /// gets their own (new) ID. The relevant metadata can be set using the same component
        /// (=code module) several times with different IDs.
        /// </remarks>
        public override string InstanceId { get; }

        /// <summary>
        /// Display name for the component.
        /// </summary>
        /// <remarks>If no display name has been defined in the component metadata,
        /// this should return the component type name as fallback.</remarks>
        public override string? DisplayName => this.Configuration.DisplayName;

        /// <summary>
        /// Detailed name for the component.
        /// </summary>
        public override string? Description => this.Configuration.Description;

        /// <summary>
        /// Provides alias for the extension.
        /// </summary>
        public override string? Alias => this.Configuration.Alias;

        /// <summary>
        /// Configuration
        /// </summary>
        public TConfig Configuration { get; }
		
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="instanceId">instance ID to use.</param>
        /// <param name="configuration">Configuration to use.</param>
        public ConfigurableIntelligenceComponent(string instanceId, TConfig configuration)
        {
			// Both values are stored as given, and the name, description and alias properties read
			// straight from the configuration.
			InstanceId = instanceId;
			Configuration = configuration;
        }
	}

    /// <summary>
    /// Configuration for intelligence services.
    /// </summary>
    /// <remarks>This configuration contains the declaration of the service
    /// matching the configuration object, the location-specific
    /// configuration and the additional configuration for the specific
    /// intelligence service. Access the <see cref="Declaration"> property
    /// for the declaration and the <see cref="Specific"> property for the
    /// service-specific configuration object.</remarks>
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    [SolviVio.Configuration.JsonConfEditor(UseNonPublicMembers = true)]
	public class IntelligenceServiceConfiguration
	{
        /// <summary>
        /// The declaration.
        /// </summary>
        public IntelligenceServiceDeclaration Declaration => this.DeclarationData;

        /// <summary>
        /// The declaration.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "declaration", Order = 1)]
        [SolviVio.Configuration.JsonConfEditor(Label = "General Settings")]
        [SolviVio.Configuration.Security(
            ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.SystemAdmin
        )]
        internal IntelligenceServiceDeclarationData DeclarationData { get; set; } = new IntelligenceServiceDeclarationData();
    }
}
