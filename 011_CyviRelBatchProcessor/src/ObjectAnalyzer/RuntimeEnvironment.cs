using System;
using System.Collections.Generic;
using MfOaBoolExpParser;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.ObjectAnalyzer.RValues;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Configuration.Logging;
using MFilesAPI;


namespace CyviRel.BatchProcessor.ObjectAnalyzer
{
    /// <summary>
    /// State of the executed analysis operation.
    /// </summary>
    public class RuntimeEnvironment
    {
        /// <summary>
        /// Reference to the application.
        /// </summary>
        public IBatchProcessorApplication Application { get; }

        /// <summary>
        /// The operation context.
        /// </summary>
        public IOperationContext OperationContext { get; }

        /// <summary>
        /// The original metadata request.
        /// </summary>
        public MetadataRequest OriginalMetadataRequest { get; }
        
        /// <summary>
        /// Batch actions added by the script.
        /// </summary>
        public IEnumerable<BatchAction> BatchActions { get; } = new List<BatchAction>();
        
        /// <summary>
        /// Runtime values.
        /// </summary>
        private Dictionary<string, MetadataResult> RuntimeValues { get; } = new Dictionary<string, MetadataResult>();
        
        /// <summary>
        /// Collection of property definition's cached.
        /// </summary>
        private Dictionary<int, PropertyDef> CachedPropertyDefs { get; } = new Dictionary<int, PropertyDef>();

        /// <summary>
        /// Initialize the runtime environment.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="operationContext"></param>
        /// <param name="originalMetadataRequest"></param>
        /// <param name="batchActions"></param>
        public RuntimeEnvironment(IBatchProcessorApplication application, IOperationContext operationContext, MetadataRequest originalMetadataRequest, IEnumerable<BatchAction> batchActions)
        {
            // Initialize.
            Application = application;
            // The batch actions collection is kept by reference, so actions added to it here
            // appear in the caller's list too.
            OperationContext = operationContext;
            OriginalMetadataRequest = originalMetadataRequest;
            // This replaces the empty list created by the property initializer.
            BatchActions = batchActions;
        }
        
        /// <summary>
        /// Initialize the runtime environment.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="operationContext"></param>
        /// <param name="originalMetadataRequest"></param>
        /// <param name="batchActions"></param>
        /// <param name="cachedPropertyDefs"></param>
        public RuntimeEnvironment(IBatchProcessorApplication application, IOperationContext operationContext, MetadataRequest originalMetadataRequest, List<BatchAction> batchActions, Dictionary<int, PropertyDef> cachedPropertyDefs) : this(application, operationContext, originalMetadataRequest, (IEnumerable<BatchAction>)batchActions)
        {
            // Initialize.
            CachedPropertyDefs = cachedPropertyDefs;
        }
        
        /// <summary>
        /// Initialize the runtime environment.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="operationContext"></param>
        /// <param name="originalMetadataRequest"></param>
        /// <param name="batchActions"></param>
        /// <param name="runtimeValues"></param>
        protected RuntimeEnvironment(IBatchProcessorApplication application, IOperationContext operationContext, MetadataRequest originalMetadataRequest, List<BatchAction> batchActions, Dictionary<string, MetadataResult> runtimeValues) : this(application, operationContext, originalMetadataRequest, (IEnumerable<BatchAction>)batchActions)
        {
            // Initialize.
            RuntimeValues = runtimeValues;
        }

        /// <summary>
        /// Get runtime variables as variable assignments.
        /// </summary>
        /// <returns></returns>
        public List<VariableAssignment> GetRuntimeVariablesAsVariableAssignments()
        {
            // Create assignment list.
            List<VariableAssignment> variableAssignments = new List<VariableAssignment>();
            
            // Loop on runtime variables.
            foreach (KeyValuePair<string, MetadataResult> pair in RuntimeValues)
            {
                // Remove dollar character.
                var variableName = pair.Key;
                // Runtime keys must carry a leading dollar sign; it is removed so assignments use
                // the bare name, for example "$total" becomes "total".
                if (variableName.StartsWith("$"))
                {
                    variableName = variableName.Substring(1);
                }
                else
                {
                    // One key without the prefix makes the whole conversion fail instead of
                    // skipping that variable.
                    throw new ArgumentException($"Bad variable name '{variableName}'.");
                }
                
                // Create variable object.
                var metadataInput = new VariableAssignment(variableName, OaBoolExpParser.VariableType.UnknownType);
                
                // Add values.
                foreach (var variableValue in pair.Value.Suggestions)
                {
                    // Every suggestion of the result is kept, so a variable can hold several
                    // values.
                    metadataInput.AddValue(variableValue);
                }
                
                // Add to collection.
                variableAssignments.Add(metadataInput);
            }

            // Return.
            return variableAssignments;
        }

        /// <summary>
        /// Add variable to runtime environment.
        /// </summary>
        /// <param name="variableName"></param>
        /// <param name="value"></param>
        /// <param name="parentLoggingContext"></param>
        public void AddVariable(string variableName, RValue value, ILoggingContext parentLoggingContext = null)
        {
            // Add value.
            RuntimeValues.Add(variableName, value.GetValueRef(this, parentLoggingContext));
        }

        /// <summary>
        /// Get variable from runtime environment.
        /// </summary>
        /// <param name="variableName"></param>
        /// <returns></returns>
        /// <exception cref="KeyNotFoundException"></exception>
        public MetadataResult GetVariableValue(string variableName)
        {
            // Find.
            RuntimeValues.TryGetValue(variableName, out var value);
            // A key that is missing and a key stored with a null result both raise the same
            // exception.
            if (value == null)
            {
                throw new KeyNotFoundException($"Invalid variable name '{variableName}'");
            }
            
            // Return value.
            return value;
        }

        /// <summary>
        /// Get property definition by ID.
        /// </summary>
        /// <param name="propertyDef"></param>
        /// <param name="parentLoggingContext"></param>
        /// <returns></returns>
        public PropertyDef GetPropertyDef(int propertyDef, ILoggingContext parentLoggingContext = null)
        {
            // First check the cache.
            if (CachedPropertyDefs.ContainsKey(propertyDef))
            {
                // A cached entry is returned without asking the vault again; failed lookups are
                // never cached, so they are retried on every call.
                return CachedPropertyDefs[propertyDef];
            }
            
            // Can throw.
            try
            {
                // Get the property def.
                PropertyDef propertyDefinition = Application.ApplicationContext.PermanentVault.PropertyDefOperations.GetPropertyDef(propertyDef);
                
                // Cache it.
                CachedPropertyDefs.Add(propertyDef, propertyDefinition);
                
                // Return it.
                return propertyDefinition;
            }
            catch (Exception e)
            {
                // Log error, if possible.
                parentLoggingContext?.Error(e);
                
                // If property def not found, return null.
                return null;
            }
        }
    }
}
