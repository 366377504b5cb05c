using System;

namespace CyviRel.Extensibility.Common.ServerCapabilities
{
    /// <summary>
    /// Intelligence host's capabilities
    /// </summary>
    [Serializable]
    public abstract class IntelligenceServiceCapabilities
    {
        /// <summary>
        /// Returns true if host supports metadata suggestions.
        /// </summary>
        public virtual bool HostAcceptsTypedValueSuggestions => false;

        /// <summary>
        /// Returns true if host supports metadata result caching.
        /// </summary>
        public virtual bool HostSupportsMetadataResultCache => false;

        /// <summary>
        /// Returns true if host supports silent text retrieval.
        /// </summary>
        public virtual bool HostSupportsSilentObjectTextRetrieval => false;

        /// <summary>
        /// Returns true if host supports vault application signature verification.
        /// </summary>
        public virtual bool HostSupportsVaultAppSignatureVerification => false;
    }
}
