/*
 * Runs a block of the analyzer language: variable initializations first, then each instruction in
 * order, merging all their suggestions into one result. ExtractMetadata is the per-request entry
 * point and builds a fresh RuntimeEnvironment. GetTerminology collects the terms the instructions
 * might suggest into a new thesaurus. ForEach walks the tree so that Connect and Disconnect can
 * reach every MetadataExtractorCallRValue inside it.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using MFilesAPI;
using OaBoolExpParser;
using MfOaBoolExpParser;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Caching;
using System.Collections.ObjectModel;
using CyviRel.Extensibility;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    public class Procedure : Instruction
    {
        private readonly IEnumerable<VariableInitialization> variableInitializations;

        private readonly IEnumerable<Instruction> instructions;

        public Procedure(ReadOnlyCollection<VariableInitialization> variableInitializations, ReadOnlyCollection<Instruction> instructions)
        {
            this.variableInitializations = variableInitializations;
            this.instructions = instructions;
        }

        /// <summary>
        /// Visits in a fixed order: the base call, then the variable initializations, then the
        /// instructions, with each one passing the action down to its own children.
        /// </summary>
        public override void ForEach<TType>(Action<TType> action)
        {
            base.ForEach(action);
            foreach (VariableInitialization vi in this.variableInitializations)
                vi.ForEach(action);

            foreach (Instruction instruction in this.instructions)
                instruction.ForEach(action);
        }

        public override Task PopulateThesaurusAsync(IOperationContext operationContext, SimpleThesaurus thesaurus)
        {
            // All instructions fill the thesaurus concurrently, and the lock in each writer keeps
            // the shared thesaurus consistent; variable initializations are not visited here.
            List<Task> tasks = new List<Task>();
            foreach (Instruction instruction in this.instructions)
                tasks.Add(instruction.PopulateThesaurusAsync(operationContext, thesaurus));
            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Initializations must finish first so every statement finds its variables in the
        /// environment; statements then run in list order, and each receives the same parent value
        /// set.
        /// </summary>
        public override MetadataResult Execute(RuntimeEnvironment runtimeEnvironment, List<VariableValueList> parentValueSet)
        {
            // Initialize the variables
            foreach (VariableInitialization vi in this.variableInitializations)
                vi.Execute(runtimeEnvironment);

            // Execute the statements
            List<MetadataResult> instructionResults = new List<MetadataResult>();
            foreach (Instruction instruction in this.instructions)
                instructionResults.Add(instruction.Execute(runtimeEnvironment, parentValueSet));

            // The result is the concatenation of all statement results.
            MetadataResult instructionsResult = new MetadataResult();
            // Result order follows instruction order: two statements yielding [a] and [b, c] make
            // the procedure yield [a, b, c].
            foreach (MetadataResult result in instructionResults)
                foreach (MetadataSuggestion suggestion in result.Suggestions)
                    instructionsResult.Suggestions.Add(suggestion);
            return instructionsResult;
        }

        public virtual ITerminology GetTerminology(IOperationContext operationContext)
        {
            TerminologyRaw terminology = new TerminologyRaw(null);
            // Blocks until every instruction has populated the thesaurus, so the returned
            // terminology is complete.
            this.PopulateThesaurusAsync(operationContext, terminology.Thesaurus).Wait();
            return terminology;
        }

        public virtual MetadataResult ExtractMetadata(IOperationContext operationContext, MetadataRequest request, Application application)
        {
            // A new environment per call keeps variables and cached property definitions from
            // carrying over between requests; no parent value set is passed.
            RuntimeEnvironment runtimeEnvironment = new RuntimeEnvironment(application, operationContext, request);
            return Execute(runtimeEnvironment, parentValueSet: null);
        }

        public void Connect(CyviRel.Extensibility.Applications.IApplicationContext applicationContext)
        {
            // Uses ForEach to find every extractor call anywhere in the tree; Disconnect mirrors
            // this.
            this.ForEach<MetadataExtractorCallRValue>(c => c.Connect(applicationContext));
        }

        public void Disconnect(CyviRel.Extensibility.Applications.IApplicationContext applicationContext)
        {
            this.ForEach<MetadataExtractorCallRValue>(c => c.Disconnect(applicationContext));
        }
    }
}
