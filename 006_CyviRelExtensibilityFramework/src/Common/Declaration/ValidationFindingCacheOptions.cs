using SolviVio.Configuration;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.Framework.Common.Declaration
{
    /// <summary>
    /// Options for caching configuration validation findings.
    /// </summary>
    [DataContract]
    public class ValidationFindingCacheOptions
    {
        /// <summary>
        /// Ten minutes.
        /// </summary>
        private const int DefaultMaxAgeInSeconds = 600;
        /// <summary>
        /// Findings stay usable for up to two structure versions behind the current one.
        /// </summary>
        private const int DefaultMaxHistoricalVersions = 2;

        /// <summary>
        /// Determines if caching is <c>Enabled</c> (<c>True</c>, default) or <c>Disabled</c> (<c>False</c>) 
        /// for this class.
        /// </summary>
        [DataMember(Name = "enabled")]
        [JsonConfEditor(Label = "Enabled", 
            HelpText = "When \"Yes\" the results of configuration valdiation are cached" +
            "to reduce the number of times the same configuration is validated against the same version of the vault structure. This is particulary important when" +
            "Ground Link is in use.", DefaultValue = true)]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// The maximum age of the validation findings before they are considered stale. This value is specified in seconds.
        /// </summary>
        [DataMember(Name = "maxAgeInSeconds")]
        [JsonConfIntegerEditor(Label = "Maximum Age In Seconds", 
            HelpText = "The maximum age validation findings can be before it is considered stale." +
            "If stale, the validation will be performed again, and the cached findings are discarded.", DefaultValue = DefaultMaxAgeInSeconds)]
        public int MaxAgeInSeconds { get; set; } = DefaultMaxAgeInSeconds;

        /// <summary>
        /// The maximum number of metadata structure versions the retrieved validation findings can be behind the current version before they are considered stale.
        /// </summary>
        [DataMember(Name = "maxHistoricalVersions")]
        [JsonConfIntegerEditor(Label = "Maximum Historical Versions", HelpText =
            "The maximum number of metadata structure versions behind the current version the findings can be, before they are considered stale.\n\nTypically, any non-current version should be considered stale, but long running transactions " +
            " may see older versions, and it is useful for them to still be able to access findings cached for their specific version.", DefaultValue =DefaultMaxHistoricalVersions, Min =0, Max=20)]
        public int MaxHistoricalVersions { get; set; } = DefaultMaxHistoricalVersions;
    }
}
