/*
 * Evaluates to a single boolean suggestion that tells whether the request's target object meets a
 * fixed set of vault search conditions, checked through the permanent vault's object operations.
 * It contributes no thesaurus terms, and its suggestion carries an empty term.
 */
using System.Threading.Tasks;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Configuration.Logging;
using MFilesAPI;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.RValues
{
    public class ObjectFilterRValue
        : RValue
    {
        private SearchConditions objectFilter;
        
        public ObjectFilterRValue
        (
            SearchConditions objectFilter
        )
        {
            this.objectFilter = objectFilter;
        }

        public override Task PopulateThesaurus
        (
            IOperationContext operationContext,
            SimpleThesaurus thesaurus
        )
        {
            return Task.FromResult(true);
        }

        public override MetadataResult GetValueRef
        (
            RuntimeEnvironment runtimeEnvironment,
            ILoggingContext parentLoggingContext = null
        )
        {
            // With no target object the result is false rather than empty, so every evaluation
            // returns exactly one suggestion.
            var matchesSearchCondition = false;
            
            if (runtimeEnvironment.OriginalMetadataRequest.TargetObject != null)
            {
                matchesSearchCondition = runtimeEnvironment.Application.ApplicationContext.PermanentVault.ObjectOperations.MatchesSearchConditions
                (
                    runtimeEnvironment.OriginalMetadataRequest.TargetObject,
                    objectFilter
                );
            }

            // Confidence is fixed at 1.0 for both outcomes.
            return new MetadataResult
            (
                new BooleanValueMetadataSuggestion
                (
                    booleanValue: matchesSearchCondition,
                    type: "",
                    confidence: 1.0
                )
            );
        }
    }
}
