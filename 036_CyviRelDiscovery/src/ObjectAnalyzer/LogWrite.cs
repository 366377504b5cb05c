/*
 * A leaf instruction that records a fixed designer message in the application's event log and
 * yields no metadata.
 */
using System.Threading.Tasks;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using MfOaBoolExpParser;


namespace CyviRel.Discovery.ObjectAnalyzer
{
    public class LogWrite : Instruction
    {
        private readonly string message;

        public LogWrite(string message)
        {
            this.message = message;
        }

        public override Task PopulateThesaurusAsync(IOperationContext operationContext, SimpleThesaurus thesaurus)
        {
            // Contributes no terms; the returned completed task lets callers await it like any
            // other node.
            return Task.FromResult<bool>(true);
        }

        /// <summary>
        /// The parent value set is not used. The message goes to WriteToEventLog wrapped in an
        /// Exception, and the result is always empty.
        /// </summary>
        public override MetadataResult Execute(RuntimeEnvironment runtimeEnvironment, System.Collections.Generic.List<VariableValueList> parentValueSet)
        {
            // Write an event log entry to the log:
            runtimeEnvironment.Application.ApplicationContext.ServerAccess.Log.WriteToEventLog(
                runtimeEnvironment.Application.ApplicationContext.Name,
                new System.Exception(message));


            // Return an empty result:
            return new MetadataResult();
        }
    }
}
