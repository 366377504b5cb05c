/*
 * An RValue that contributes nothing: it adds no thesaurus terms and evaluates to a MetadataResult
 * with no suggestions, whatever the runtime environment holds.
 */
using System.Threading.Tasks;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Configuration.Logging;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.RValues
{
    public class EmptyRValue
        : RValue
    {
        public EmptyRValue()
        {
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
            // The parameterless result carries no suggestions; the environment and the logging
            // context are ignored.
            return new MetadataResult();   
        }
    }
}
