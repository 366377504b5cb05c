/*
 * An RValue that stands for no value: it adds nothing to the thesaurus and evaluates to a metadata
 * result with no suggestions, returning already finished tasks.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using System.Threading.Tasks;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    public class EmptyRValue : RValue
    {
        public EmptyRValue()
        {
        }

        public override Task PopulateThesaurus(IOperationContext operationContext, SimpleThesaurus thesaurus)
        {
            return Task.FromResult(true);
        }

        public override MetadataResult GetValueRef(RuntimeEnvironment runtimeEnvironment)
        {
            return new MetadataResult();
        }
    }
}
