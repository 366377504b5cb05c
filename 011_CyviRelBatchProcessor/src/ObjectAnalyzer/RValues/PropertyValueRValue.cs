/*
 * Reads one property from the object's existing metadata, identified by its property definition
 * ID, and turns its typed value into metadata suggestions with an empty term and confidence 1.0. A
 * switch on the value's data type chooses the kind of suggestion. Text, date and lookup values are
 * converted directly. Integer, floating and boolean values first give an empty result when they
 * are NULL. A missing property or an unhandled data type also gives an empty result, and no
 * thesaurus terms are added.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Configuration.Logging;
using MFilesAPI;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.RValues
{
    public class PropertyValueRValue
        : RValue
    {
        /// <summary>
        /// Property definition ID that is looked up in the request's existing metadata on every
        /// evaluation.
        /// </summary>
        private readonly int propertyDef;

        public PropertyValueRValue
        (
            int propertyDef
        )
        {
            this.propertyDef = propertyDef;
        }

        public override Task PopulateThesaurus
        (
            IOperationContext operationContext,
            SimpleThesaurus thesaurus
        )
        {
            return Task.FromResult(true);
        }

        public override MetadataResult GetValueRef
        (
            RuntimeEnvironment runtimeEnvironment,
            ILoggingContext parentLoggingContext = null
        )
        {
            var propertyValue = runtimeEnvironment
                .OriginalMetadataRequest
                .ExistingMetadata
                .SearchForPropertyEx(propertyDef, true);

            if (propertyValue != null)
            {
                // Dispatches on the declared data type, and the casts below depend on the stored
                // value having that type.
                switch (propertyValue.TypedValue.DataType)
                {
                    // Single-line and multi-line text share one branch, and the value is cast to
                    // string and used as the display value as it is.
                    case MFDataType.MFDatatypeText:
                    case MFDataType.MFDatatypeMultiLineText:
                    {
                        return new MetadataResult
                        (
                            new TextValueMetadataSuggestion
                            (
                                displayValue: (string)propertyValue.Value.Value,
                                type: "",
                                confidence: 1.0
                            )
                        );
                    }

                    case MFDataType.MFDatatypeInteger:
                    {
                        // A NULL integer gives an empty result instead of a suggestion with zero.
                        if (propertyValue.Value.IsNULL())
                            return new MetadataResult();

                        return new MetadataResult
                        (
                            new IntValueMetadataSuggestion
                            (
                                integerValue: (int)propertyValue.Value.Value,
                                type: "",
                                confidence: 1.0
                            )
                        );
                    }
                    
                    // Floating-point values follow the same pattern as integers: NULL gives an
                    // empty result, otherwise one double suggestion is returned.
                    case MFDataType.MFDatatypeFloating:
                    {
                        if (propertyValue.Value.IsNULL())
                            return new MetadataResult();

                        return new MetadataResult
                        (
                            new DoubleValueMetadataSuggestion
                            (
                                doubleValue: (double)propertyValue.Value.Value,
                                type: "",
                                confidence: 1.0
                            )
                        );
                    }

                    case MFDataType.MFDatatypeDate:
                    {
                        // Only the date part of the timestamp is kept; the time of day is dropped
                        // when year, month and day are built.
                        var timeStamp = propertyValue.Value.GetValueAsTimestamp();
                        
                        return new MetadataResult
                        (
                            new DateValueMetadataSuggestion
                            (
                                year: (ushort)timeStamp.Year,
                                month: (ushort)timeStamp.Month,
                                day: (ushort)timeStamp.Day,
                                type: "",
                                confidence: 1.0
                            )
                        );
                    }

                    case MFDataType.MFDatatypeBoolean:
                    {
                        // A NULL boolean gives an empty result instead of false, so an unset value
                        // can be told apart from false.
                        if (propertyValue.Value.IsNULL())
                            return new MetadataResult();

                        return new MetadataResult
                        (
                            new BooleanValueMetadataSuggestion
                            (
                                booleanValue: (bool)propertyValue.Value.Value,
                                type: "",
                                confidence: 1.0
                            )
                        );
                    }
                    // Single and multi-select lookups both become one vault reference per lookup,
                    // in the order returned. Only the object ID of each lookup's ObjVer is kept.
                    case MFDataType.MFDatatypeMultiSelectLookup:
                    case MFDataType.MFDatatypeLookup:
                    {
                        var lookups = propertyValue.Value.GetValueAsLookups();
                        // An empty lookup list gives a result with an empty collection.
                        IList<MetadataSuggestion> suggestionList = new MetadataSuggestionCollection();

                        foreach (Lookup lookup in lookups)
                        {
                            suggestionList.Add
                            (
                                new VaultReferenceMetadataSuggestion
                                (
                                    objid: lookup.GetAsObjVer().ObjID,
                                    type: "",
                                    confidence: 1.0
                                )
                            );
                        }
                        
                        return new MetadataResult(suggestionList);
                    }
                    
                    // Any other data type gives an empty result.
                    default:
                    {
                        return new MetadataResult();
                    }
                }
            }

            // Reached only when the property is absent from the existing metadata.
            return new MetadataResult();   
        }
    }
}
