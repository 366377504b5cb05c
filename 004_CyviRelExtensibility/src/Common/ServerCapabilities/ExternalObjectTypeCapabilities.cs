using System;

namespace CyviRel.Extensibility.Common.ServerCapabilities
{
    /// <summary>
    /// Class defining external object type capabilities.
    /// </summary>
    [Serializable]
    public abstract class ExternalObjectTypeCapabilities
    {
        /// <summary>
        /// Return true if host supports reporting of something.
        /// </summary>
        public virtual bool HostSupportsSomething => false;

        /// <summary>
        /// Return true if host supports batched refresh.
        /// </summary>
        /// <remarks>
        /// This has only a meaning for external object types implementing the <see cref="ExternalObjectTypes.IExternalObjectTypeExtensionBatched"/> interface.
        /// Implementing <see cref="ExternalObjectTypes.IExternalObjectTypeExtensionBatched"/> and then using this would make the implementation less flexible.
        /// </remarks>
        public virtual bool BatchedRefresh => false;

        /// <summary>
        /// Return true if the host prefers the valid configuration instance of an object type.
        /// </summary>
        public virtual bool PreferValidConfigurationInstance => false;

        /// <summary>
        /// Return true if the host caches failed reference resolutions.
        /// </summary>
        public virtual bool CacheFailedReferenceResolutions => false;
    }
}
