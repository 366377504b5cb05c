using CyviRel.Extensibility.Applications;
using Newtonsoft.Json;

namespace CyviRel.Extensibility.Common.Analytics
{
    /// <summary>
    /// Category strings passed as eventCategory. They are static readonly rather than const, so
    /// callers read them at run time instead of compiling the values in.
    /// </summary>
    public static class AnalyticsCategories
    {
        /// <summary>
        /// Analytics events related to server connectivity and status.
        /// </summary>
        public static readonly string ApplicationHost = "ECH_APPHOST";
        /// <summary>
        /// Analytics events related to server lifecycle.
        /// </summary>
        public static readonly string ApplicationHostCustomExtensionMethod = "ECH_APPHOST_EXT_MTHD";
        /// <summary>
        /// Analytics events related to the Intelligence Services host.
        /// </summary>
        public static readonly string IntelligenceServiceHost = "ECH_INTSRV_HOST";
    }
}
