/*
 * Defines the two operations that every value source in the object analyzer must provide: adding
 * terms to a thesaurus, and evaluating to a metadata result within a runtime environment. ForEach
 * lets callers act on the values of one subtype without casting.
 */
using System;
using System.Threading.Tasks;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Configuration.Logging;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.RValues
{
    public abstract class RValue
    {
        public abstract Task PopulateThesaurus
        (
            IOperationContext operationContext,
            SimpleThesaurus thesaurus
        );

        public abstract MetadataResult GetValueRef
        (
            RuntimeEnvironment runtimeEnvironment,
            ILoggingContext parentLoggingContext = null
        );

        public virtual void ForEach<TType>(Action<TType> action) where TType : class
        {
            // Calls the action with this object only when it is of type TType.
            // ForEach<EmptyRValue> on an EmptyRValue runs the action once, and on any other value
            // not at all.
            if (this is TType)
            {
                action(this as TType);
            }
        }
    }
}
