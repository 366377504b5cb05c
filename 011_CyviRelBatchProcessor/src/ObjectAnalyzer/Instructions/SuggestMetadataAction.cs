/*
 * An instruction that turns the suggestions produced by an rvalue into its result and can rename
 * them to a configured term. With an override term, the thesaurus receives that term and each
 * suggestion is rebranded to it. Without one, the rvalue supplies the thesaurus terms and its
 * result passes through unchanged. ForEach reaches into the rvalue, so tree walks also find calls
 * nested inside it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.ObjectAnalyzer.RValues;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using MfOaBoolExpParser;
using System;
using SolviVio.Configuration.Logging;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Instructions
{
    public class SuggestMetadataAction : Instruction
    {
        private readonly string metadataTermOverride;
        private readonly RValue rvalue;
        /// <summary>
        /// Serializes the thesaurus updates made by this instance's population tasks.
        /// </summary>
        private readonly object lockObject = new object();

        public SuggestMetadataAction(
            string metadataTermOverride,
            RValue rvalue)
        {
            this.metadataTermOverride = metadataTermOverride;
            this.rvalue = rvalue;
        }

        public override Task PopulateThesaurusAsync(
            IOperationContext operationContext,
            SimpleThesaurus thesaurus)
        {
            // Null and empty strings both count as having no override.
            if (!string.IsNullOrEmpty(metadataTermOverride))
            {
                return Task.Run(() =>
                {
                    lock (lockObject)
                    {
                        thesaurus.AddRootTermsAsTypes(new[] { metadataTermOverride });
                    }
                });
            }

            return rvalue.PopulateThesaurus(operationContext, thesaurus);
        }

        public override void ForEach<TType>(Action<TType> action)
        {
            base.ForEach(action);
            rvalue.ForEach(action);
        }

        public override MetadataResult Execute(
            RuntimeEnvironment runtimeEnvironment,
            List<VariableValueList> parentValueSet,
            ILoggingContext parentLoggingContext = null)
        {
            // The rvalue is evaluated with null as its second argument. The parentValueSet given
            // to this method is not passed on.
            var intelligenceResults = rvalue.GetValueRef(runtimeEnvironment, null);

            if (!string.IsNullOrEmpty(metadataTermOverride))
            {
                var rv = new MetadataSuggestionCollection();
                foreach (var result in intelligenceResults.Suggestions)
                {
                    // Inside this branch the override is non-empty, so each suggestion's type
                    // becomes the override term while its confidence is kept.
                    var newResult = result.Rebrand(!string.IsNullOrEmpty(metadataTermOverride) ? metadataTermOverride : result.Type, result.Confidence, false, "");
                    // CustomData is copied into a new dictionary, so the rebranded suggestion does
                    // not share that dictionary with the original.
                    if (result.CustomData != null) newResult.CustomData = new Dictionary<string, string>(result.CustomData);
                    rv.Add(newResult);
                }
                return new MetadataResult(rv);
            }
            else
            {
                // With no override, the rvalue's result object is returned as it is.
                return intelligenceResults;
            }
        }

        public override async Task<MetadataResult> ExecuteAsync(
            RuntimeEnvironment runtimeEnvironment,
            List<VariableValueList> parentValueSet,
            ILoggingContext parentLoggingContext = null)
        {
            // Runs the synchronous Execute on the thread pool.
            return await Task.Run(() =>
            {
                return Execute(runtimeEnvironment, parentValueSet);
            });
        }
    }
}
