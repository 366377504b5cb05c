/*
 * Tests the request's target object against a stored search-condition filter and yields one
 * boolean suggestion with an empty term, adding nothing to the thesaurus.
 */
using System.Threading.Tasks;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using MFilesAPI;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    public class ObjectFilterRValue : RValue
    {
        private SearchConditions objectFilter;

        public ObjectFilterRValue(SearchConditions objectFilter)
        {
            this.objectFilter = objectFilter;
        }

        public override Task PopulateThesaurus(IOperationContext operationContext, SimpleThesaurus thesaurus)
        {
            return Task.FromResult(true);
        }

        public override MetadataResult GetValueRef(RuntimeEnvironment runtimeEnvironment)
        {
            // Stays false when the request has no target object, so a missing object reads as not
            // matching rather than raising an error.
            bool result = false;

            if (runtimeEnvironment.OriginalMetadataRequest.TargetObject != null)
            {
                result = runtimeEnvironment.OperationContext.TransactionVault.ObjectOperations.MatchesSearchConditions(
                    runtimeEnvironment.OriginalMetadataRequest.TargetObject,
                    this.objectFilter);
            }

            return new MetadataResult(new BooleanValueMetadataSuggestion("", result));
        }
    }
}
