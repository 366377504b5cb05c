/*
 * Holds per-request execution state: the application, the operation context and the original
 * metadata request, plus a variable table and a cache of property definitions. AddVariable
 * evaluates an RValue against this environment and stores the result, and GetVariableValue reads
 * it back. GetRuntimeVariablesAsVariableAssignments hands all variables to the boolean expression
 * parser. GetPropertyDef fetches definitions from the transaction vault on first use and serves
 * repeats from the cache.
 */
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.IntelligenceServices;
using MFilesAPI;
using OaBoolExpParser;
using System;
using System.Collections.Generic;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    public class RuntimeEnvironment
    {
        public Application Application { get; }

        public IOperationContext OperationContext { get; }

        public MetadataRequest OriginalMetadataRequest { get; }

        /// <summary>
        /// Keys are variable names including a leading '$', which the parser export strips.
        /// </summary>
        private Dictionary<string, MetadataResult> RuntimeValues { get; } = new Dictionary<string, MetadataResult>();

        private Dictionary<int, PropertyDef> CachedPropertyDefs { get; } = new Dictionary<int, PropertyDef>();

        public RuntimeEnvironment(Application application, IOperationContext operationContext, MetadataRequest originalMetadataRequest)
        {
            this.Application = application;
            OperationContext = operationContext;
            OriginalMetadataRequest = originalMetadataRequest;
        }

        public RuntimeEnvironment(Application application, IOperationContext operationContext, MetadataRequest originalMetadataRequest, Dictionary<int, PropertyDef> cachedPropertyDefs)
            : this(application, operationContext, originalMetadataRequest)
        {
            // Replaces the empty default dictionary with the caller's own, so definitions fetched
            // here are added to that shared dictionary.
            CachedPropertyDefs = cachedPropertyDefs;
        }

        protected RuntimeEnvironment(Application application, IOperationContext operationContext, MetadataRequest originalMetadataRequest, Dictionary<string, MetadataResult> runtimeValues)
            : this(application, operationContext, originalMetadataRequest)
        {
            RuntimeValues = runtimeValues;
        }

        public List<MfOaBoolExpParser.VariableAssignment> GetRuntimeVariablesAsVariableAssignments()
        {
            List<MfOaBoolExpParser.VariableAssignment> list = new List<MfOaBoolExpParser.VariableAssignment>();
            foreach (KeyValuePair<string, MetadataResult> kvp in RuntimeValues)
            {
                string varName = kvp.Key;
                // Every name must start with '$': '$total' becomes 'total', while 'total' throws
                // ArgumentException and aborts the whole export.
                if (varName.StartsWith("$"))
                {
                    varName = varName.Substring(1);
                }
                else
                {
                    throw new ArgumentException("Bad variable name '" + varName + "'.");
                }
                MfOaBoolExpParser.VariableAssignment varAssignment = new MfOaBoolExpParser.VariableAssignment(varName, VariableType.ValueConstraint);
                foreach (MetadataSuggestion suggestion in kvp.Value.Suggestions)
                {
                    varAssignment.AddValue(suggestion);
                }
                list.Add(varAssignment);
            }

            return list;
        }

        public void AddVariable(string variableName, RValue value)
        {
            // The RValue is evaluated once, here; a duplicate name makes Dictionary.Add throw
            // ArgumentException.
            this.RuntimeValues.Add(variableName, value.GetValueRef(this));
        }

        public MetadataResult GetVariableValue(string variableName)
        {
            MetadataResult value = null;
            this.RuntimeValues.TryGetValue(variableName, out value);
            // A missing name and a name stored with a null result both throw KeyNotFoundException.
            if (value == null)
                throw new KeyNotFoundException("Invalid variable name '" + variableName + "'");
            return value;
        }

        public PropertyDef GetPropertyDef(int propertyDef)
        {
            // A cache hit avoids a vault call; on a miss the definition is fetched once and
            // remembered for the life of this environment.
            if (this.CachedPropertyDefs.ContainsKey(propertyDef))
                return this.CachedPropertyDefs[propertyDef];
            PropertyDef pd = this.OperationContext.TransactionVault.PropertyDefOperations.GetPropertyDef(propertyDef);
            this.CachedPropertyDefs.Add(propertyDef, pd);
            return pd;
        }
    }
}
