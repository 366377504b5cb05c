/*
 * A statement that evaluates one RValue and emits its suggestions, optionally relabelling all of
 * them with a fixed metadata term. The same override decides how the thesaurus is populated: with
 * an override only that term is registered, otherwise the RValue registers its own.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using MfOaBoolExpParser;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    public class SuggestMetadataAction : Instruction
    {
        /// <summary>
        /// Null or empty means each suggestion keeps the term it already carries.
        /// </summary>
        private readonly string metadataTermOverride;

        private readonly RValue rvalue;

        public SuggestMetadataAction(string metadataTermOverride, RValue rvalue)
        {
            this.metadataTermOverride = metadataTermOverride;
            this.rvalue = rvalue;
        }

        public override Task PopulateThesaurusAsync(IOperationContext operationContext, SimpleThesaurus thesaurus)
        {
            if (!string.IsNullOrEmpty(this.metadataTermOverride))
            {
                // Runs alongside other instructions' tasks, so the shared thesaurus is locked
                // while the term is added.
                return Task.Run(() =>
                {
                    lock (thesaurus)
                        thesaurus.AddRootTermsAsTypes(this.metadataTermOverride);
                });
            }
            else
            {
                return this.rvalue.PopulateThesaurus(operationContext, thesaurus);
            }
        }

        public override void ForEach<TType>(Action<TType> action)
        {
            base.ForEach(action);
            // Reaches into the held RValue so that searches such as Procedure.Connect find
            // extractor calls nested in this statement.
            this.rvalue.ForEach<TType>(action);
        }

        public override MetadataResult Execute(RuntimeEnvironment runtimeEnvironment, List<VariableValueList> parentValueSet)
        {
            MetadataResult mr = this.rvalue.GetValueRef(runtimeEnvironment);
            if (!string.IsNullOrEmpty(this.metadataTermOverride))
            {
                MetadataSuggestionCollection result = new MetadataSuggestionCollection();
                foreach (MetadataSuggestion ms in mr.Suggestions)
                {
                    // Each suggestion is rebuilt under the override term with its confidence kept:
                    // a suggestion with term "" and confidence 0.8 becomes one with the override
                    // term and 0.8.
                    MetadataSuggestion ms2 = ms.Rebrand(
                        string.IsNullOrEmpty(this.metadataTermOverride) ? ms.Type : this.metadataTermOverride,
                        ms.Confidence,
                        false);
                    // Custom data is copied into a new dictionary so the relabelled suggestion
                    // does not share it with the original.
                    if (ms.CustomData != null)
                        ms2.CustomData = new Dictionary<string, string>(ms.CustomData);
                    result.Add(ms2);
                }
                return new MetadataResult(result);
            }
            else
            {
                return mr;
            }
        }
    }
}
