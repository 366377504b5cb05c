/*
 * Abstract base for every node of the analyzer's instruction tree. Each subclass supplies
 * thesaurus population plus synchronous and asynchronous execution, which take the runtime
 * environment and the value set handed down by the parent node. ForEach walks the tree. The base
 * version visits only the node itself, and composite nodes override it to recurse into their
 * children.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using MfOaBoolExpParser;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Logging;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Instructions
{
    public abstract class Instruction
    {
        public abstract Task PopulateThesaurusAsync(
            IOperationContext operationContext,
            SimpleThesaurus thesaurus);

        public abstract MetadataResult Execute(
            RuntimeEnvironment runtimeEnvironment,
            List<VariableValueList> parentValueSet,
            ILoggingContext parentLoggingContext = null);

        public abstract Task<MetadataResult> ExecuteAsync(
            RuntimeEnvironment runtimeEnvironment,
            List<VariableValueList> parentValueSet,
            ILoggingContext parentLoggingContext = null);

        public virtual void ForEach<TType>(Action<TType> action) where TType : class
        {
            // The class constraint permits the pattern test. A node is passed to action only when
            // it is a TType. For example, ForEach<MetadataExtractorCallRValue> on a LogWrite calls
            // nothing.
            if (this is TType typed) action(typed);
        }
    }
}
