/*
 * Wraps fixed metadata suggestions into an RValue. Each typed factory builds one suggestion, or
 * one per element for the collection overloads, with the given term and a confidence that defaults
 * to 1.0. Every factory funnels through Construct into the private constructor. At execution,
 * GetValueRef returns the stored suggestions unchanged, and PopulateThesaurus registers the term
 * of the first suggestion as a root type.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    public class ConstantRValue : RValue
    {
        /// <summary>
        /// Read-only list set once in the constructor; the collection factories give every entry
        /// the same term, which is why PopulateThesaurus reads only the first one.
        /// </summary>
        protected readonly IEnumerable<MetadataSuggestion> metadataSuggestions;

        public static RValue ConstructBooleanValue(double? confidence, string metadataTerm, bool value)
        {
            return Construct(new BooleanValueMetadataSuggestion(metadataTerm, value, DefaultConfidence(confidence)));
        }

        public static RValue ConstructTextValue(double? confidence, string metadataTerm, string value)
        {
            // A null text becomes an empty string, so the suggestion always holds a string.
            return Construct(new TextValueMetadataSuggestion(metadataTerm, value ?? string.Empty, DefaultConfidence(confidence)));
        }

        /// <summary>
        /// An empty sequence gives an RValue with no suggestions, and null elements become empty
        /// strings.
        /// </summary>
        public static RValue ConstructTextValue(double? confidence, string metadataTerm, IEnumerable<string> values)
        {
            List<MetadataSuggestion> suggestions = new List<MetadataSuggestion>();
            foreach (string value in values)
                suggestions.Add(new TextValueMetadataSuggestion(metadataTerm, value ?? string.Empty, DefaultConfidence(confidence)));
            return Construct(suggestions.AsReadOnly());
        }

        public static RValue ConstructDateValue(double? confidence, string metadataTerm, DateTime? value)
        {
            // A null date falls back to DateTime.MinValue, so the suggestion carries year 1, month
            // 1, day 1.
            DateTime dt = value ?? DateTime.MinValue;
            return Construct(new DateValueMetadataSuggestion(metadataTerm, (ushort)dt.Year, (ushort)dt.Month, (ushort)dt.Day, DefaultConfidence(confidence)));
        }

        public static RValue ConstructIntegerValue(double? confidence, string metadataTerm, int value)
        {
            return Construct(new IntValueMetadataSuggestion(metadataTerm, value, DefaultConfidence(confidence)));
        }

        public static RValue ConstructRealValue(double? confidence, string metadataTerm, double value)
        {
            return Construct(new DoubleValueMetadataSuggestion(metadataTerm, value, DefaultConfidence(confidence)));
        }

        public static RValue ConstructVaultReferenceValue(double? confidence, string metadataTerm, ObjID value)
        {
            return Construct(new VaultReferenceMetadataSuggestion(metadataTerm, value, DefaultConfidence(confidence)));
        }

        public static RValue ConstructVaultReferenceValue(double? confidence, string metadataTerm, IEnumerable<ObjID> values)
        {
            List<MetadataSuggestion> suggestions = new List<MetadataSuggestion>();
            foreach (ObjID value in values)
                suggestions.Add(new VaultReferenceMetadataSuggestion(metadataTerm, value, DefaultConfidence(confidence)));
            return Construct(suggestions.AsReadOnly());
        }

        /// <summary>
        /// Wraps a single suggestion in a one-element read-only list so every path reaches the same
        /// constructor.
        /// </summary>
        public static RValue Construct(MetadataSuggestion metadataSuggestion)
        {
            return Construct(new List<MetadataSuggestion>() { metadataSuggestion }.AsReadOnly());
        }

        public static RValue Construct(ReadOnlyCollection<MetadataSuggestion> metadataSuggestions)
        {
            return new ConstantRValue(metadataSuggestions);
        }

        /// <summary>
        /// A null confidence means full confidence: null gives 1.0, while 0.4 stays 0.4.
        /// </summary>
        private static double DefaultConfidence(double? confidence)
        {
            return confidence ?? 1.0;
        }

        private ConstantRValue(ReadOnlyCollection<MetadataSuggestion> metadataSuggestions)
        {
            this.metadataSuggestions = metadataSuggestions;
        }

        public override Task PopulateThesaurus(IOperationContext operationContext, SimpleThesaurus thesaurus)
        {
            // Skipped when there are no suggestions or the first one has no term; the already
            // completed task lets callers await this branch just like the real work.
            if (this.metadataSuggestions.Count() > 0 && !string.IsNullOrEmpty(this.metadataSuggestions.First().Type))
            {
                return Task.Run(() =>
                {
                    // Runs on a pool thread while sibling instructions do the same under
                    // Task.WhenAll in Procedure, so access to the shared thesaurus is serialized
                    // by locking it.
                    lock (thesaurus)
                        thesaurus.AddRootTermsAsTypes(this.metadataSuggestions.First().Type);
                });
            }
            else
            {
                return Task.FromResult(true);
            }
        }

        public override MetadataResult GetValueRef(RuntimeEnvironment runtimeEnvironment)
        {
            return new MetadataResult(new MetadataSuggestionCollection(this.metadataSuggestions));
        }
    }
}
