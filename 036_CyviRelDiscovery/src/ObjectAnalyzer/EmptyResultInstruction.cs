/*
 * An instruction that contributes nothing: it adds no thesaurus terms and returns an empty
 * metadata result.
 */
using System.Threading.Tasks;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using MfOaBoolExpParser;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    public class EmptyResultInstruction : Instruction
    {
        public override Task PopulateThesaurusAsync(IOperationContext operationContext, SimpleThesaurus thesaurus)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Ignores the environment and parent values; each call returns a new, empty
        /// MetadataResult.
        /// </summary>
        public override MetadataResult Execute(RuntimeEnvironment runtimeEnvironment,
            System.Collections.Generic.List<VariableValueList> parentValueSet)
        {
            return new MetadataResult();
        }
    }
}
