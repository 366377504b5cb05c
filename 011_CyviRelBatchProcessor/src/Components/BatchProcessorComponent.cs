/*
 * Abstract base for components hosted by BatchProcessorService: each one passes its instance ID
 * and configuration to ConfigurableIntelligenceComponent and keeps a reference to the service that
 * stores it by InstanceId.
 */
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;
using SolviVio.Configuration.Domain;

namespace CyviRel.BatchProcessor.Components
{
    /// <summary>
    /// Base for vault application entities.
    /// </summary>
    public abstract class BatchProcessorComponent<TConfig>
        : ConfigurableIntelligenceComponent<TConfig>, IBatchProcessorComponent
        where TConfig : class, IIntelligenceComponentConfiguration, new()
    {
        #region Fields

        /// <summary>
        /// The owning service, assigned once in the constructor.
        /// </summary>
        protected readonly BatchProcessorService<TConfig> hostService;

        #endregion Fields

        #region Member properties

        public string Name { get; protected set; }

        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string ServerGuid { get; set; } = "";

        #endregion Member properties

        #region Constructor

        public BatchProcessorComponent(
            string instanceId,
            TConfig configuration,
            BatchProcessorService<TConfig> hostService,
            IApplicationContext applicationContext)
            : base(instanceId, configuration)
        {
            this.hostService = hostService;
        }

        #endregion Constructor

        /// <summary>
        /// Not assigned here; left for derived classes to set.
        /// </summary>
        protected IInstanceModelManager InstanceModelManager { get; set; }
    }
}
