/*
 * Refers to a named variable: its result is the runtime environment's value for that name, while
 * its thesaurus terms come from the RValue it was created with. GetValueRef never evaluates that
 * target value itself.
 */
using System;
using System.Threading.Tasks;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Configuration.Logging;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.RValues
{
    public class VariableReference
        : RValue
    {
        private readonly string refVariableName;
        public readonly RValue targetValue;

        public VariableReference
        (
            string refVariableName,
            RValue targetValue
        )
        {
            this.refVariableName = refVariableName;
            this.targetValue = targetValue;
        }

        /// <summary>
        /// Tests only this object against TType and does not descend into targetValue.
        /// </summary>
        public override void ForEach<TType>(Action<TType> action)
        {
            base.ForEach(action);
        }

        public override Task PopulateThesaurus
        (
            IOperationContext operationContext,
            SimpleThesaurus thesaurus
        )
        {
            return targetValue.PopulateThesaurus
            (
                operationContext,
                thesaurus
            );
        }

        public override MetadataResult GetValueRef
        (
            RuntimeEnvironment runtimeEnvironment,
            ILoggingContext parentLoggingContext = null
        )
        {
            // The lookup is by name alone, and the logging context is unused.
            return runtimeEnvironment.GetVariableValue(refVariableName);
        }
    }
}
