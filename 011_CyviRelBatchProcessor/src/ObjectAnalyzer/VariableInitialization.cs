using System;
using CyviRel.BatchProcessor.ObjectAnalyzer.RValues;
using SolviVio.Configuration.Logging;

namespace CyviRel.BatchProcessor.ObjectAnalyzer
{
    /// <summary>
    /// Represents an instruction that initializes a variable.
    /// </summary>
    public class VariableInitialization
    {
        /// <summary>
        /// The variable name.
        /// </summary>
        private string VariableName { get; }
        
        /// <summary>
        /// The value to initialize.
        /// </summary>
        private RValue Value { get; }

        /// <summary>
        /// Initialize instruction.
        /// </summary>
        /// <param name="variableName"></param>
        /// <param name="value"></param>
        public VariableInitialization(string variableName, RValue value)
        {
            // Initialize.
            VariableName = variableName;
            // The value is evaluated only at execution, not when this object is built, so each run
            // computes it against its own runtime environment.
            Value = value;
        }
        
        /// <summary>
        /// Contains this exact type in this statement?
        /// </summary>
        /// <typeparam name="TType"></typeparam>
        /// <param name="action"></param>
        public virtual void ForEach<TType>(Action<TType> action) where TType : class
        {
            // Check this action first.
            Value.ForEach(action);
        }
        
        /// <summary>
        /// Execute the instruction.
        /// </summary>
        /// <param name="runtimeEnvironment"></param>
        /// <param name="parentLoggingContext"></param>
        public void Execute(RuntimeEnvironment runtimeEnvironment, ILoggingContext parentLoggingContext = null)
        {
            // Add a variable.
            runtimeEnvironment.AddVariable(VariableName, Value, parentLoggingContext);
        }
    }
}
