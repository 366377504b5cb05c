/*
 * Wraps fixed metadata suggestions so that evaluating this RValue returns them unchanged on every
 * call. Each typed factory builds one suggestion per value, tags each with the given metadata
 * term, and uses a confidence that falls back to 1.0 when none is given. All factories pass
 * through Construct, which hands a read-only collection to the private constructor.
 * PopulateThesaurus registers the first suggestion's term as a root type in the thesaurus.
 * GetValueRef wraps the stored suggestions in a new result collection and touches neither the
 * vault nor the request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Configuration.Logging;
using MFilesAPI;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.RValues
{
    public class ConstantRValue
        : RValue
    {
        /// <summary>
        /// Holds the read-only collection passed by Construct and is only read after construction,
        /// so one instance can be evaluated any number of times.
        /// </summary>
        protected readonly IEnumerable<MetadataSuggestion> metadataSuggestions;

        /// <summary>
        /// Per-instance lock that guards the thesaurus update in PopulateThesaurus.
        /// </summary>
        private readonly object lockObject = new object();

        public static RValue ConstructBooleanValue(
            double? confidence,
            string metadataTerm,
            bool value
        )
        {
            // A null confidence becomes 1.0, so (null, term, true) gives a true suggestion with
            // confidence 1.0.
            return Construct
            (
                new BooleanValueMetadataSuggestion
                (
                    booleanValue: value,
                    type: metadataTerm,
                    confidence: DefaultConfidence(confidence)
                )
            );
        }

        public static RValue ConstructTextValue(
            double? confidence,
            string metadataTerm,
            string value
        )
        {
            // A null string becomes an empty display value instead of being passed on.
            return Construct
            (
                new TextValueMetadataSuggestion
                (
                    displayValue: value ?? "",
                    type: metadataTerm,
                    confidence: DefaultConfidence(confidence)
                )
            );
        }

        public static RValue ConstructTextValue(
            double? confidence,
            string metadataTerm,
            IEnumerable<string> values
        )
        {
            // Builds one suggestion per element in input order, and null elements become empty
            // text. An empty sequence gives a constant with no suggestions, whose
            // PopulateThesaurus adds nothing.
            var cbnList = new List<MetadataSuggestion>();
            foreach (var textValue in values)
            {
                cbnList.Add
                (
                    new TextValueMetadataSuggestion
                    (
                        displayValue: textValue ?? "",
                        type: metadataTerm,
                        confidence: DefaultConfidence(confidence)
                    )
                );
            }

            return Construct(cbnList.AsReadOnly());
        }

        public static RValue ConstructDateValue(
            double? confidence,
            string metadataTerm,
            DateTime? value
        )
        {
            // A null date falls back to DateTime.MinValue, so the suggestion carries year 1, month
            // 1, day 1 instead of being left out.
            var date = value ?? DateTime.MinValue;
            return Construct
            (
                new DateValueMetadataSuggestion
                (
                    year: (ushort)date.Year,
                    month: (ushort)date.Month,
                    day: (ushort)date.Day,
                    confidence: DefaultConfidence(confidence),
                    type: metadataTerm
                )
            );
        }

        public static RValue ConstructIntegerValue(
            double? confidence,
            string metadataTerm,
            int value
        )
        {
            return Construct
            (
                new IntValueMetadataSuggestion
                (
                    integerValue: value,
                    type: metadataTerm,
                    confidence: DefaultConfidence(confidence)
                )
            );
        }

        public static RValue ConstructRealValue(
            double? confidence,
            string metadataTerm,
            double value
        )
        {
            return Construct
            (
                new DoubleValueMetadataSuggestion
                (
                    doubleValue: value,
                    type: metadataTerm,
                    confidence: DefaultConfidence(confidence)
                )
            );
        }

        public static RValue ConstructVaultReferenceValue(
            double? confidence,
            string metadataTerm,
            ObjID value
        )
        {
            return Construct
            (
                new VaultReferenceMetadataSuggestion
                (
                    objid: value,
                    type: metadataTerm,
                    confidence: DefaultConfidence(confidence)
                )
            );
        }

        public static RValue ConstructVaultReferenceValue(
            double? confidence,
            string metadataTerm,
            IEnumerable<ObjID> values
        )
        {
            // Builds one reference per ObjID in input order, all sharing the same term and
            // confidence.
            var cbnList = new List<MetadataSuggestion>();
            foreach (var value in values)
            {
                cbnList.Add
                (
                    new VaultReferenceMetadataSuggestion
                    (
                        objid: value,
                        type: metadataTerm,
                        confidence: DefaultConfidence(confidence)
                    )
                );
            }

            return Construct(cbnList.AsReadOnly());
        }

        public static RValue Construct(MetadataSuggestion metadataSuggestion)
        {
            // Wraps the single suggestion in a one-element read-only list, so both Construct
            // overloads store the same kind of collection.
            return Construct
            (
                new List<MetadataSuggestion>()
                {
                    metadataSuggestion
                }.AsReadOnly()
            );
        }


        public static RValue Construct
        (
            ReadOnlyCollection<MetadataSuggestion> metadataSuggestions
        )
        {
            return new ConstantRValue(metadataSuggestions);
        }

        /// <summary>
        /// Maps a missing confidence to 1.0 and leaves a given one as it is, so 0.75 stays 0.75; no
        /// range check is applied.
        /// </summary>
        private static double DefaultConfidence
        (
            double? confidence
        )
        {
            if (confidence.HasValue)
            {
                return confidence.Value;
            }

            return 1.0;
        }

        private ConstantRValue
        (
            ReadOnlyCollection<MetadataSuggestion> metadataSuggestions
        )
        {
            this.metadataSuggestions = metadataSuggestions;
        }

        public override Task PopulateThesaurus
        (
            IOperationContext operationContext,
            SimpleThesaurus thesaurus
        )
        {
            // Only the first suggestion's Type is registered; a constant built by the factories
            // carries the same term on every suggestion, so this covers them all. An empty
            // collection, or an empty or null first term, returns an already completed task and
            // leaves the thesaurus untouched.
            if
            (
                metadataSuggestions.Count() > 0
                &&
                !string.IsNullOrEmpty
                (
                    metadataSuggestions.First().Type
                )
            )
            {
                return Task.Run
                (
                    () =>
                    {
                        // Serializes the calls made through this instance, so two
                        // PopulateThesaurus tasks of the same constant do not update the thesaurus
                        // at once.
                        lock (lockObject)
                        {
                            thesaurus.AddRootTermsAsTypes
                            (
                                new[]
                                {
                                    metadataSuggestions.First().Type
                                }
                            );
                        }
                    }
                );
            }

            return Task.FromResult(true);
        }

        public override MetadataResult GetValueRef
        (
            RuntimeEnvironment runtimeEnvironment,
            ILoggingContext parentLoggingContext = null
        )
        {
            // Builds a new MetadataSuggestionCollection around the stored suggestions on each
            // call, so each evaluation returns a fresh result object.
            return new MetadataResult
            (
                new MetadataSuggestionCollection(metadataSuggestions)
            );
        }
    }
}
