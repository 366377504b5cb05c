using SolviVio.Configuration.Domain;

namespace CyviRel.Extensibility.Framework.Applications
{
    /// <summary>
    /// Contains all gathered data for a configuration instance.
    /// </summary>
    public class ConfiguredInstanceData<TConfig>
        where TConfig : class, IInstanceConfiguration
    {
        /// <summary>
        /// Constructs a new instance data object.
        /// </summary>
        /// <param name="instanceId">The ID of the instance.</param>
        /// <param name="configuration">The configuration object.</param>
        /// <param name="domainStatusSummary">The summary of the domain as it is known at this time.</param>
        public ConfiguredInstanceData(string instanceId, TConfig configuration, DomainStatusSummary domainStatusSummary) 
        {
            // Values are stored as given; configuration may be null, which callers show as "???".
            InstanceId = instanceId;
            Configuration = configuration;
            DomainStatusSummary = domainStatusSummary;
        }

        /// <summary>
        /// The ID of the instance.
        /// </summary>
        public string InstanceId { get; }

        /// <summary>
        /// The config of the instance.
        /// </summary>
        public TConfig Configuration { get; }

        /// <summary>
        /// The summary of the domain as it is known at this time.
        /// </summary>
        public DomainStatusSummary DomainStatusSummary { get; }
    }
}
