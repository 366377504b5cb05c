/*
 * Base of the compiled instruction tree. Each node adds terms to a thesaurus, executes against a
 * parent value set to yield a MetadataResult, and supports a typed ForEach visit that composite
 * nodes extend to their children.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyviRel.Extensibility.IntelligenceServices;
using MfOaBoolExpParser;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    public abstract class Instruction
    {
        public abstract Task PopulateThesaurusAsync(Extensibility.Applications.IOperationContext operationContext, Extensibility.Framework.Terminologies.SimpleThesaurus thesaurus);

        public abstract MetadataResult Execute(RuntimeEnvironment runtimeEnvironment, List<VariableValueList> parentValueSet);

        public virtual void ForEach<TType>(Action<TType> action) where TType: class
        {
            // Type check instance.
            var ActionMode = this as TType;
            if (ActionMode != null)
            {
                action.Invoke(ActionMode);
            }
        }
    }
}
