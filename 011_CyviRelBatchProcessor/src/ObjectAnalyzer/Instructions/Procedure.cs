/*
 * A block instruction that holds variable initializations, child instructions and batch actions.
 * ExtractMetadata builds a runtime environment for one request and calls Execute. Execute runs
 * every variable initialization in order, then every child instruction, and concatenates the
 * children's suggestions. ForEach reaches into the initializations and the children; Connect and
 * Disconnect rely on this to find every metadata extractor call in the tree. GetTerminology
 * collects thesaurus terms from the child instructions only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.BatchProcessor.ObjectAnalyzer.RValues;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using MfOaBoolExpParser;
using SolviVio.Configuration.Logging;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Instructions
{
    public class Procedure : Instruction
    {

        private readonly IEnumerable<Instruction> instructions;
        private readonly IEnumerable<VariableInitialization> variableInitializations;
        /// <summary>
        /// Used only when handed to the RuntimeEnvironment that ExtractMetadata builds.
        /// </summary>
        private readonly IEnumerable<BatchAction> batchActions;

        public Procedure(
            ReadOnlyCollection<VariableInitialization> variableInitializations,
            ReadOnlyCollection<Instruction> instructions,
            List<BatchAction> batchActions)
        {
            this.variableInitializations = variableInitializations;
            this.instructions = instructions;
            this.batchActions = batchActions;
        }

        public override void ForEach<TType>(Action<TType> action)
        {
            base.ForEach(action);
            // Visit order: the procedure itself, then the initializations, then the instructions.
            foreach (var instruction in variableInitializations) instruction.ForEach(action);
            foreach (var instruction in instructions) instruction.ForEach(action);
        }

        public override Task PopulateThesaurusAsync(IOperationContext operationContext, SimpleThesaurus thesaurus)
        {
            // Every child's population task is started before any of them is awaited, so children
            // may add to the same thesaurus at the same time. The returned task completes when all
            // of them have finished.
            var allTasks = new List<Task>();
            foreach (var instruction in instructions)
            {
                allTasks.Add(instruction.PopulateThesaurusAsync(operationContext, thesaurus));
            }

            return Task.WhenAll(allTasks);
        }

        public override MetadataResult Execute(
            RuntimeEnvironment runtimeEnvironment,
            List<VariableValueList> parentValueSet,
            ILoggingContext parentLoggingContext = null)
        {
            // The initializations run one after another and finish before the first instruction
            // starts, so the instructions see whatever the initializations set in
            // runtimeEnvironment.
            foreach (var variableInitialization in variableInitializations)
            {
                variableInitialization.Execute(runtimeEnvironment, parentLoggingContext);
            }
            var allTasks = new List<MetadataResult>();
            foreach (var instruction in instructions)
            {
                allTasks.Add(instruction.Execute(runtimeEnvironment, parentValueSet, parentLoggingContext));
            }

            // Suggestions are concatenated in instruction order with no deduplication. For
            // example, children returning 2, 0 and 3 suggestions produce 5, with the first child's
            // two coming first.
            var rv = new MetadataResult();
            foreach (var x in allTasks)
            {
                foreach (var y in x.Suggestions)
                {
                    rv.Suggestions.Add(y);
                }
            }

            return rv;
        }

        public override async Task<MetadataResult> ExecuteAsync(
            RuntimeEnvironment runtimeEnvironment,
            List<VariableValueList> parentValueSet,
            ILoggingContext parentLoggingContext = null)
        {
            foreach (var variableInitialization in variableInitializations)
            {
                variableInitialization.Execute(runtimeEnvironment, parentLoggingContext);
            }
            var allTasks = new List<Task<MetadataResult>>();
            foreach (var instruction in instructions)
            {
                // Each child's synchronous Execute runs on the thread pool. The children therefore
                // run concurrently and share the same runtimeEnvironment and parentValueSet.
                allTasks.Add(Task.Run(() =>
                        instruction.Execute(runtimeEnvironment, parentValueSet, parentLoggingContext)));
            }

            // WhenAll returns the results in the order the tasks were added, so the merged
            // suggestions keep instruction order, as in Execute. If any child throws, the await
            // rethrows and no result is returned.
            var rvs = await Task.WhenAll(allTasks);

            var rv = new MetadataResult();
            foreach (var x in rvs)
            {
                foreach (var y in x.Suggestions)
                {
                    rv.Suggestions.Add(y);
                }
            }

            return rv;
        }

        public virtual ITerminology GetTerminology(IOperationContext operationContext)
        {
            var rv = new TerminologyRaw();
            // Blocks until population finishes. A failure surfaces from Wait wrapped in an
            // AggregateException.
            PopulateThesaurusAsync(operationContext, rv.Thesaurus).Wait();
            return rv;
        }

        public virtual MetadataResult ExtractMetadata(
            IOperationContext operationContext,
            MetadataRequest request,
            IBatchProcessorApplication application)
        {
            var runtimeEnvironment = new RuntimeEnvironment(application, operationContext, request, batchActions);
            // The parent value set is null, so the top-level instructions start with no inherited
            // values.
            return Execute(runtimeEnvironment, null);
        }

        public void Connect(IApplicationContext applicationContext)
        {
            // ForEach finds every MetadataExtractorCallRValue reachable through the
            // initializations, the condition branches and the suggestion rvalues, and connects
            // each one to the application context. Disconnect walks the same nodes.
            this.ForEach((MetadataExtractorCallRValue c) => { c.Connect(applicationContext); });
        }

        public void Disconnect(IApplicationContext applicationContext)
        {
            this.ForEach((MetadataExtractorCallRValue c) => { c.Disconnect(applicationContext); });
        }
    }
}
