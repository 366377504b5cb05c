using System.Runtime.InteropServices;

namespace CyviRel.ExternalMailSources.Components
{
    /// <summary>
    /// COM clients bind to this interface through its fixed GUID, so the GUID and the member order
    /// must stay the same; reordering or inserting members changes the vtable that existing callers
    /// rely on.
    /// </summary>
    [ComVisible(true)]
    [Guid("78305F4F-94D5-5FEB-AF42-2FE66E73E0B5")]
    public interface IExternalMailSourcesModule
    {
        /// <summary>
        /// Update the configs
        /// </summary>
        /// <param name="configuration">The common configuration.</param>
        void SetCommonConfiguration(ExternalMailSourcesCommonConf configuration);

        /// <summary>
        /// Adds logging for the ExternalMailSourcesModule with the specified host.
        /// </summary>
        /// <param name="host">The host for which to set up logging.</param>
        void InitLogging(string host);
    }

    /// <summary>
    /// Different logger types
    /// </summary>
    public enum LoggingVerbosityLevel
    {
        /// <summary>
        /// Default
        /// </summary>
        Default = 0,

        /// <summary>
        /// Details
        /// </summary>
        Details = 1,

        /// <summary>
        /// Higher
        /// </summary>
        Higher = 2,

        /// <summary>
        /// Sensitive data
        /// </summary>
        SensitiveData = 100,

        /// <summary>
        /// Very high
        /// </summary>
        VeryHigh = 110
    }
}
