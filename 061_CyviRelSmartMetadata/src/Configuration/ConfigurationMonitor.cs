#nullable enable

using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.ServerBackends.MetadataPredictor.Client.Configuration;
using CyviRel.ServerBackends.MetadataPredictor.Client.Utils;

namespace CyviRel.SmartMetadata.Configuration
{
    /// <summary>
    /// Keeps track of configuration updates and determines whether the client is
    /// synced to the metadata predictor server.
    /// </summary>
    internal class ConfigurationMonitor
    {
        /// <summary>
        /// Replaced by every ShouldSync call, even when it returns false, so this always holds the
        /// most recent configuration passed in, whether or not it has been synced yet.
        /// </summary>
        public IntelligenceServiceConfiguration<MetadataPredictorConfiguration>? ActiveConfiguration { get; private set; }
        public CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration? ActiveRemoteConfiguration { get; private set; }
        /// <summary>
        /// Set by the caller once the server has accepted a configuration. While it is false,
        /// ShouldSync asks for a sync whenever both the old and new configurations exist.
        /// </summary>
        public bool ServerConfigured { get; set; } = false;

        /// <summary>
        /// Evaluates current configurations and determines whether to sync the new configuration
        /// to the metadata predictor server. This method already handles setting the new local configurations.
        /// </summary>
        public bool ShouldSync(
            IntelligenceServiceConfiguration<MetadataPredictorConfiguration>? newServiceConfiguration,
            CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration? newClientConfiguration)
        {
            // The old values must be captured before the properties are overwritten, because every
            // comparison below is between the previous and new values.
            var currentServiceConfiguration = ActiveConfiguration;
            var currentClientConfiguration = ActiveRemoteConfiguration;
            // The new configurations are stored before any decision is made. A null new
            // configuration therefore clears the active one, and the next non-null call returns
            // true through the null check on the old configuration.
            ActiveConfiguration = newServiceConfiguration;
            ActiveRemoteConfiguration = newClientConfiguration;
            // If the new configurations are null, do not sync.
            if (newServiceConfiguration is null || newClientConfiguration is null) { return false; }
            // If the old configurations are null, assume a reload is needed.
            if (currentServiceConfiguration == null || currentClientConfiguration == null) { return true; }
            // If the extension does not think it is configured, a sync is needed.
            if (!ServerConfigured) { return true; };
            // If the endpoint changed, require a reload.
            if (currentServiceConfiguration.CustomConfiguration.Endpoint != newServiceConfiguration.CustomConfiguration.Endpoint) { return true; }
            // Check for equivalency and sync as needed.
            return !currentClientConfiguration.IsEquivalentTo(newClientConfiguration);
        }

   
    }
}
