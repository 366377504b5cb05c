using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Configuration.Interfaces;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.BatchProcessor.Scenarios.Configuration;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.Discovery.BatchProcessor.Scenarios;
using CyviRel.Extensibility.IntelligenceServices;
using MFilesAPI;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Discovery.BatchProcessor.Components
{
    internal class DiscoveryActor : Actor
    {
        /// <summary>
        /// The associated application.
        /// </summary>
        public Application DiscoveryApplication => Application as Application;

        public DiscoveryActor( DiscoveryInstanceModel instanceModel, Application application, Dictionary<int, PropertyDef> cachedPropertyDefs, Dictionary<int, int[]> cachedClassWorkflows ) : base( instanceModel, application, cachedPropertyDefs, cachedClassWorkflows )
        {
        }

        /// <summary>
        /// Discards the suggestions that do not adhere to the selected application configuration.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="metadataResult">The metadata result from the AI.</param>
        /// <param name="ovaps">The object version and properties.</param>
        /// <param name="config">The processed instance configuration.</param>
        /// <returns>Filtered suggestions.</returns>
        protected override MetadataResult FilterSuggestionsByScenario( Vault vault, MetadataResult metadataResult, ObjectVersionAndProperties ovaps, IBatchConfiguration config )
        {
            // A config that is not a DiscoveryConfiguration gives null here, and the switch below
            // then throws NullReferenceException.
            var discoveryConfiguration = config as DiscoveryConfiguration;
            
            switch (discoveryConfiguration.Scenario)
            {
                case BatchScenarioType.ScenarioType.ExtractMetadata:
                    return ExtractMetadataScenarioConfiguration.FilterSuggestions( vault, metadataResult, ovaps, discoveryConfiguration.ScenarioExtractMetadataConfiguration );

                case BatchScenarioType.ScenarioType.AutoClassification:
                    return AutoClassificationScenarioConfiguration.FilterSuggestions( vault, metadataResult, ovaps, discoveryConfiguration.ScenarioAutoClassificationConfiguration );

                case BatchScenarioType.ScenarioType.CategorizationByPhrases:
                    // Phrase matching has no scenario-specific filter. Its suggestions are only
                    // cut at the Low confidence threshold.
                    return SuggestionFilteringHelper.FilterByConfidenceThreshold( vault, metadataResult, ovaps, ConfidenceThreshold.AcceptAnyConfidence );

                // PiiAnalysis, None and Custom get no filtering, and every suggestion passes
                // through.
                default:
                    return metadataResult;
            }
        }

        /// <summary>
        /// Promotes the object with properties returning the promoted object verseion.
        /// </summary>
        /// <param name="vault">Vault reference.</param>
        /// <param name="instanceModel">Instance model.</param>
        /// <param name="objVer">Object version reference.</param>
        /// <param name="ovap">Out object version properties.</param>
        /// <returns>True if succesful promotion.</returns>
        public bool Promote(Vault vault, DiscoveryInstanceModel instanceModel, ObjVer objVer, out ObjectVersionAndProperties ovap)
        {
            // The object is promoted with an empty property list, so only metadata that
            // PromoteWithMetadata supplies itself is written.
            return PromoteWithMetadata( vault, instanceModel, objVer, new List<PropertyValue>(), out ovap );
        }
    }
}
