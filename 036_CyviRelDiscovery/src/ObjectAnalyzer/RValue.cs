/*
 * Base class for expression values: each subclass registers the terms it may produce in the
 * thesaurus and, at run time, computes its suggestions from the RuntimeEnvironment.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using MfOaBoolExpParser;
using System;
using System.Threading.Tasks;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    public abstract class RValue
    {
        public abstract Task PopulateThesaurus(IOperationContext operationContext, SimpleThesaurus thesaurus);

        public abstract MetadataResult GetValueRef(RuntimeEnvironment runtimeEnvironment);

        /// <summary>
        /// Applies the action to this node when it is a TType; Instruction overrides call it to
        /// reach the values they hold.
        /// </summary>
        public virtual void ForEach<TType>(Action<TType> action)
            where TType : class
        {
            if (this is TType t)
                action(t);
        }
    }
}
