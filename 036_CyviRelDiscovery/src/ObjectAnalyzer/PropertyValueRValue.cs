/*
 * Reads one property, by its definition id, from the request's existing metadata and turns its
 * typed value into suggestions with an empty term, which SuggestMetadataAction can relabel through
 * its term override. A missing property, an unsupported data type, or a null number or boolean
 * yields an empty result. Lookups yield one vault reference per selected item.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using MFilesAPI;
using System.Threading.Tasks;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    public class PropertyValueRValue : RValue
    {
        /// <summary>
        /// Property definition id searched for in the request's existing metadata.
        /// </summary>
        private readonly int propertyDef;

        public PropertyValueRValue(int propertyDef)
        {
            this.propertyDef = propertyDef;
        }

        public override Task PopulateThesaurus(IOperationContext operationContext, SimpleThesaurus thesaurus)
        {
            return Task.FromResult(true);
        }

        public override MetadataResult GetValueRef(RuntimeEnvironment runtimeEnvironment)
        {
            PropertyValue prop = runtimeEnvironment.OriginalMetadataRequest.ExistingMetadata.SearchForPropertyEx(propertyDef, true);
            if (prop != null)
            {
                switch (prop.TypedValue.DataType)
                {
                    case MFDataType.MFDatatypeMultiLineText:
                    case MFDataType.MFDatatypeText:
                        // Single-line and multi-line text share one branch and are cast straight
                        // to string.
                        return new MetadataResult(new TextValueMetadataSuggestion("", (string)prop.Value.Value));

                    case MFDataType.MFDatatypeInteger:
                        // Unboxing a null value to int would throw, so a null integer gives an
                        // empty result instead; the floating and boolean cases do the same.
                        if (prop.Value.IsNULL())
                            return new MetadataResult();
                        return new MetadataResult(new IntValueMetadataSuggestion("", (int)prop.Value.Value));

                    case MFDataType.MFDatatypeFloating:
                        if (prop.Value.IsNULL())
                            return new MetadataResult();
                        return new MetadataResult(new DoubleValueMetadataSuggestion("", (double)prop.Value.Value));

                    case MFDataType.MFDatatypeDate:
                        Timestamp ts = prop.Value.GetValueAsTimestamp();
                        return new MetadataResult(new DateValueMetadataSuggestion("", (ushort)ts.Year, (ushort)ts.Month, (ushort)ts.Day));

                    case MFDataType.MFDatatypeBoolean:
                        if (prop.Value.IsNULL())
                            return new MetadataResult();
                        return new MetadataResult(new BooleanValueMetadataSuggestion("", (bool)prop.Value.Value));

                    case MFDataType.MFDatatypeLookup:
                    case MFDataType.MFDatatypeMultiSelectLookup:
                        // Single and multi-select lookups are both read as a Lookups collection,
                        // and each item's object id becomes a reference, so three selected items
                        // give three suggestions.
                        Lookups lookups = prop.Value.GetValueAsLookups();
                        MetadataSuggestionCollection suggestions = new MetadataSuggestionCollection();
                        foreach (Lookup lookup in lookups)
                            suggestions.Add(new VaultReferenceMetadataSuggestion("", lookup.GetAsObjVer().ObjID));
                        return new MetadataResult(suggestions);

                    default:
                        // Other data types produce no suggestions rather than an error.
                        return new MetadataResult();
                }
            }
            else
            {
                return new MetadataResult();
            }
        }
    }
}
