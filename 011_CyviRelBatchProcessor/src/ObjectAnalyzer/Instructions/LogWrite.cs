/*
 * An instruction that writes its fixed message to the server's event log through the application
 * context and otherwise contributes nothing: it adds no thesaurus terms and returns an empty
 * MetadataResult. The message is wrapped in a new Exception that only carries the text and is
 * never thrown. The async form does the same work on the thread pool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using MfOaBoolExpParser;
using SolviVio.Configuration.Logging;
using System;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Instructions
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
            return Task.FromResult(true);
        }

        public override MetadataResult Execute(
            RuntimeEnvironment runtimeEnvironment,
            List<VariableValueList> parentValueSet,
            ILoggingContext parentLoggingContext = null)
        {
            // The application context's Name is passed as the first argument along with the
            // exception. Neither parentValueSet nor the logging context is used.
            runtimeEnvironment.Application.ApplicationContext.ServerAccess.Log.WriteToEventLog(
                runtimeEnvironment.Application.ApplicationContext.Name,
                new Exception(message));
            return new MetadataResult();
        }

        public override Task<MetadataResult> ExecuteAsync(
            RuntimeEnvironment runtimeEnvironment,
            List<VariableValueList> parentValueSet,
            ILoggingContext parentLoggingContext = null)
        {
            // Logging and creating the result both happen inside Task.Run, so a failure in
            // WriteToEventLog surfaces through the returned task instead of being thrown
            // synchronously.
            return Task.Run(() =>
            {
                runtimeEnvironment.Application.ApplicationContext.ServerAccess.Log.WriteToEventLog(
                    runtimeEnvironment.Application.ApplicationContext.Name,
                    new Exception(message));
                return new MetadataResult();
            });
        }
    }
}
