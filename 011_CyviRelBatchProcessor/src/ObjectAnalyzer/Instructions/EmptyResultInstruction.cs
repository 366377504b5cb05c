/*
 * An instruction that does nothing. It contributes no thesaurus terms, and every execution returns
 * a new, empty MetadataResult. It can fill a slot that requires an Instruction without adding any
 * suggestions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using MfOaBoolExpParser;
using SolviVio.Configuration.Logging;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Instructions
{
    public class EmptyResultInstruction : Instruction
    {
        public override Task PopulateThesaurusAsync(IOperationContext operationContext, SimpleThesaurus thesaurus)
        {
            // Returns an already completed Task<bool> as a plain Task and adds nothing to the
            // thesaurus.
            return Task.FromResult(true);
        }

        public override MetadataResult Execute(
            RuntimeEnvironment runtimeEnvironment,
            List<VariableValueList> parentValueSet,
            ILoggingContext parentLoggingContext = null)
        {
            return new MetadataResult();
        }

        public override Task<MetadataResult> ExecuteAsync(
        RuntimeEnvironment runtimeEnvironment,
        List<VariableValueList> parentValueSet,
        ILoggingContext parentLoggingContext = null)
        {
            // Creates the empty result on the thread pool rather than returning an already
            // completed task.
            return Task.Run(() =>
            {
                return new MetadataResult();
            });
        }

    }
}
