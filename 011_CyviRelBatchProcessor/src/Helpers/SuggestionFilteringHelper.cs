/*
 * Turns AI metadata suggestions into property values to write to an M-Files object, and provides
 * the grouping, lookup and filtering steps around them. GroupSuggestionsByTerm matches each
 * suggestion's Type against the batch action's property mappings. It writes the property
 * definition ID, data type, multiple-values setting and runtime type name into that suggestion's
 * CustomData. The TryGet methods read those entries back, and FilterByConfidenceThreshold drops
 * any suggestion without a readable PropertyDefId, so grouping must run on the same suggestion
 * objects before filtering. The two GetPropertyValues methods merge the chosen suggestions with
 * the object's current values, in plain or with-metadata form, through the shared
 * ShouldAddProperty and IsPropertyValueEmpty checks.
 */
namespace CyviRel.BatchProcessor.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using SolviVio.Common;
/// <summary>
/// Stateless: every member is static and works only on its arguments.
/// </summary>
public static class SuggestionFilteringHelper
{
    /// <summary>
    /// A suggestion is kept when its property is absent from the current values, when the current
    /// value is empty, or when overwriteExistingValues is true. Example: current property 100 is
    /// filled and 101 is empty, and the suggestions are 100, 101 and 102. Without overwrite, 101
    /// and 102 are kept and changedProperties is 2. With overwrite, all three are kept and the
    /// other current properties, except 33, are appended.
    /// </summary>
    public static MFilesAPI.PropertyValues GetPropertyValuesToSet(List<MFilesAPI.PropertyValue> suggestedPropertyValues, MFilesAPI.PropertyValues currentPropertyValues, bool overwriteExistingValues, out long changedProperties, out long propertiesOverwritten)
    {
        var propertyValues = new MFilesAPI.PropertyValuesClass();
        changedProperties = 0;
        propertiesOverwritten = 0;
        foreach (MFilesAPI.PropertyValue suggestedProperty in suggestedPropertyValues)
        {
            var success = ShouldAddProperty(suggestedProperty, currentPropertyValues, overwriteExistingValues, out var wasFound);
            if (success || !wasFound)
                propertyValues.Add(-1, suggestedProperty);
        }
        // changedProperties counts only kept suggestions; it is taken before any current values
        // are appended, so carried-over properties never add to it.
        changedProperties = propertyValues.Count;
        if (!overwriteExistingValues)
        {
            // If we are not overwriting existing values, we remove the Class property as it's surely already set.
            propertyValues.RemoveProperty((int)MFilesAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);
            changedProperties = propertyValues.Count;
        }
        else
        {
            // In overwrite mode the result becomes a full property set: each current property with
            // no kept suggestion is appended and counted in propertiesOverwritten.
            AddExistingProperties(currentPropertyValues, propertyValues, ref propertiesOverwritten);
        }

        return propertyValues;
    }

    /// <summary>
    /// Same rules as GetPropertyValuesToSet for suggestions that carry metadata. Each is converted
    /// to a plain PropertyValue only for the comparison, and the original with-metadata object is
    /// what gets added.
    /// </summary>
    public static MFilesAPI.PropertyValueWithMetadataArray GetPropertyValuesWithMetadataToSet(List<MFilesAPI.PropertyValueWithMetadata> suggestedPropertyValues, MFilesAPI.PropertyValues currentPropertyValues, bool overwriteExistingValues, out long changedProperties, out long propertiesOverwritten)
    {
        var propertyValuesWithMetadata = new MFilesAPI.PropertyValueWithMetadataArrayClass();
        changedProperties = 0;
        propertiesOverwritten = 0;
        int count = 0;
        foreach (MFilesAPI.PropertyValueWithMetadata suggestedProperty in suggestedPropertyValues)
        {
            var success = ShouldAddProperty(PropertyValueWithMetadataHelper.ToPropertyValue(suggestedProperty), currentPropertyValues, overwriteExistingValues, out var wasFound);
            if (success || !wasFound)
                propertyValuesWithMetadata.Add(-1, suggestedProperty);
            count++;
        }
        changedProperties = propertyValuesWithMetadata.Count;
        if (!overwriteExistingValues)
        {
            // If we are not overwriting existing values, we remove the Class property as it's surely already set.
            int classPropertyIndex = propertyValuesWithMetadata.IndexOf((int)MFilesAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);
            // IndexOf gives -1 when no Class entry was kept, so Remove is only called with a real
            // index.
            if (classPropertyIndex != -1)
                propertyValuesWithMetadata.Remove(classPropertyIndex);
            changedProperties = propertyValuesWithMetadata.Count;
        }
        else
        {
            // Current properties are converted to the with-metadata form before being appended.
            AddExistingPropertiesWithMetadata(currentPropertyValues, propertyValuesWithMetadata, ref propertiesOverwritten);
        }

        return propertyValuesWithMetadata;
    }

    /// <summary>
    /// Scans the current values for the first entry with the same property definition. Returns true
    /// when none exists (wasFound stays false), when that entry is empty, or when overwrite is set.
    /// Returns false only for a found, non-empty value without overwrite.
    /// </summary>
    private static bool ShouldAddProperty(MFilesAPI.PropertyValue suggestedProperty, MFilesAPI.PropertyValues currentProperties, bool overwrite, out bool wasFound)
    {
        wasFound = false;
        foreach (MFilesAPI.PropertyValue currentProperty in currentProperties)
        {
            if (currentProperty.PropertyDef == suggestedProperty.PropertyDef)
            {
                wasFound = true;
                if (IsPropertyValueEmpty(currentProperty) || overwrite)
                    return true;
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Emptiness depends on the data type: a single lookup is empty when it has no lookup object, a
    /// multi-select lookup when it holds zero items, and any other type when its unlocalized text
    /// is null or an empty string.
    /// </summary>
    private static bool IsPropertyValueEmpty(MFilesAPI.PropertyValue value)
    {
        switch (value.TypedValue.DataType)
        {
            case MFilesAPI.MFDataType.MFDatatypeLookup:
                return value.TypedValue.GetValueAsLookup() == null;
            case MFilesAPI.MFDataType.MFDatatypeMultiSelectLookup:
                return value.TypedValue.GetValueAsLookups().Count == 0;
            default:
                return string.IsNullOrEmpty(value.GetValueAsUnlocalizedText());
        }
    }

    /// <summary>
    /// Adds existing properties to propertyValues if they are not overwritten by the suggestions.
    /// </summary>
    private static void AddExistingProperties(MFilesAPI.PropertyValues currentValues, MFilesAPI.PropertyValues propertyValues, ref long propertiesOverwritten)
    {
        // Nested scan, so the cost grows with the number of current properties times the number of
        // kept ones.
        foreach (MFilesAPI.PropertyValue currentProperty in currentValues)
        {
            // Property definition 33 is never carried over from the current values.
            if (currentProperty.PropertyDef == 33)
                continue;

            var found = false;
            foreach (MFilesAPI.PropertyValue suggestedProperty in propertyValues)
            {
                if (suggestedProperty.PropertyDef == currentProperty.PropertyDef)
                {
                    found = true;
                    break;
                }
            }
            // Only properties with no kept suggestion are appended, so a suggested value always
            // takes precedence over the current one.
            if (!found)
            {
                propertyValues.Add(-1, currentProperty);
                propertiesOverwritten++;
            }
        }
    }

    /// <summary>
    /// Adds existing properties to propertyValues if they are not overwritten by the suggestions.
    /// </summary>
    private static void AddExistingPropertiesWithMetadata(MFilesAPI.PropertyValues currentValues, MFilesAPI.PropertyValueWithMetadataArray propertyValues, ref long propertiesOverwritten)
    {
        foreach (MFilesAPI.PropertyValue currentProperty in currentValues)
        {
            // Same skip of property definition 33 as in the plain version.
            if (currentProperty.PropertyDef == 33)
                continue;

            var found = false;
            foreach (MFilesAPI.PropertyValueWithMetadata suggestedProperty in propertyValues)
            {
                if (suggestedProperty.PropertyDef == currentProperty.PropertyDef)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                propertyValues.Add(-1, PropertyValueWithMetadataHelper.ToPropertyValueWithMetadata(currentProperty));
                propertiesOverwritten++;
            }
        }
    }

    /// <summary>
    /// Reads the ID stored by GroupSuggestionsByTerm; a suggestion without that entry or with a
    /// value that does not parse as an integer yields false and -1.
    /// </summary>
    /// <summary>
    /// Adds the suggestion to the suggestions of its property definition and returns the grouping.
    /// </summary>
    public static Dictionary<int, List<MetadataSuggestion>> AddCustomDataType(MFilesAPI.PropertyDef propertyDef, MetadataSuggestion suggestion, Dictionary<int, List<MetadataSuggestion>> suggestionsByPropertyDef)
    {
        // The list is created the first time a property definition ID appears. The dictionary
        // passed in is modified in place, and the same instance is returned.
        if (!suggestionsByPropertyDef.TryGetValue(propertyDef.ID, out var suggestions))
        {
            suggestionsByPropertyDef[propertyDef.ID] = suggestions = new List<MetadataSuggestion>();
        }
        suggestions.Add(suggestion);
        return suggestionsByPropertyDef;
    }

    /// <summary>
    /// Reads the PropertyDefId entry written by GroupSuggestionsByTerm. Returns false with -1 when
    /// CustomData is null, the key is missing or int.Parse fails. For example, "12" gives 12 and
    /// true, while "abc" leaves -1 because the parse throws before the assignment.
    /// </summary>
    public static bool TryGetPropertyDefId(MetadataSuggestion suggestion, out int propertyDefId)
    {
        propertyDefId = -1;

        if (suggestion.CustomData == null)
            return false;

        if (suggestion.CustomData.ContainsKey("PropertyDefId"))
        {
            try
            {
                propertyDefId = int.Parse(suggestion.CustomData["PropertyDefId"]);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Same pattern for the data type entry. Any parsed integer is cast to MFDataType without a
    /// range check; failure leaves MFDatatypeUninitialized.
    /// </summary>
    public static bool TryGetPropertyDefType(MetadataSuggestion suggestion, out MFilesAPI.MFDataType propertyDefType)
    {
        propertyDefType = MFilesAPI.MFDataType.MFDatatypeUninitialized;

        if (suggestion.CustomData == null)
            return false;

        if (suggestion.CustomData.ContainsKey("PropertyDefType"))
        {
            try
            {
                propertyDefType = (MFilesAPI.MFDataType)int.Parse(suggestion.CustomData["PropertyDefType"]);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Falls back to DoNotSetMetadata, returning false, when CustomData is null, the entry is
    /// absent or its value is not an integer.
    /// </summary>
    public static bool TryGetDealWithMultipleValues(MetadataSuggestion suggestion, out CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.DealWithMultipleValuesType dealWithMultipleValuesType)
    {
        dealWithMultipleValuesType = CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.DealWithMultipleValuesType.DoNotSetMetadata;

        if (suggestion.CustomData == null)
            return false;

        if (suggestion.CustomData.ContainsKey("DealWithMultipleValues"))
        {
            try
            {
                dealWithMultipleValuesType = (CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.DealWithMultipleValuesType)int.Parse(suggestion.CustomData["DealWithMultipleValues"]);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Falls back to ShowNone, returning false, when CustomData is null, the entry is absent or its
    /// value is not an integer.
    /// </summary>
    public static bool TryGetMultipleSuggestionsStrategy(MetadataSuggestion suggestion, out CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.MultipleSuggestionsStrategy multipleSuggestionsStrategy)
    {
        multipleSuggestionsStrategy = CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.MultipleSuggestionsStrategy.ShowNone;

        if (suggestion.CustomData == null)
            return false;

        if (suggestion.CustomData.ContainsKey("MultipleSuggestionsStrategy"))
        {
            try
            {
                multipleSuggestionsStrategy = (CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.MultipleSuggestionsStrategy)int.Parse(suggestion.CustomData["MultipleSuggestionsStrategy"]);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves the stored assembly-qualified name with Type.GetType, which returns null rather
    /// than throwing when the type cannot be found, so true can come with a null type.
    /// </summary>
    public static bool TryGetSuggestionType(MetadataSuggestion suggestion, out Type suggestionType)
    {
        suggestionType = null;

        if (suggestion.CustomData == null)
            return false;

        if (suggestion.CustomData.ContainsKey("SuggestionType"))
        {
            try
            {
                suggestionType = Type.GetType(suggestion.CustomData["SuggestionType"]);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Groups suggestions by their Type string. For each suggestion, every mapping with a non-blank
    /// term and a property is resolved. On a term match with a positive property ID, the
    /// suggestion's CustomData gets the four entries and the suggestion joins that term's list. A
    /// suggestion matching several mappings is added once per match, and the last match's values
    /// stay in CustomData. Unmatched suggestions are left out and unchanged.
    /// </summary>
    public static Dictionary<string, List<MetadataSuggestion>> GroupSuggestionsByTerm(MetadataResult resultUnfiltered, BatchAction batchAction, MFilesAPI.Vault vault)
    {
        var dict = new Dictionary<string, List<MetadataSuggestion>>();

        foreach (MetadataSuggestion suggestion in resultUnfiltered.Suggestions)
        {
            MFilesAPI.PropertyDef? propDef = null;
            string term = suggestion.Type;

            foreach (var mapping in batchAction.PropertyValueMappings)
            {
                if (!string.IsNullOrWhiteSpace(mapping.SuggestionMappingTerm) && mapping.MfProperty != null)
                {
                    // ResolvePropertyDef is called once per qualifying mapping for every
                    // suggestion, not once per mapping.
                    propDef = CyviRel.AIVaultAppFramework.Helpers.MFIdentifierHelper.ResolvePropertyDef(mapping.MfProperty, vault);
                    if (propDef != null && term == mapping.SuggestionMappingTerm && propDef.ID > 0)
                    {
                        if (suggestion.CustomData == null)
                            suggestion.CustomData = new Dictionary<string, string>();

                        // Store the propertyDefId, type and the deal with multiple values type in the suggestion
                        suggestion.CustomData["PropertyDefId"] = propDef.ID.ToString();
                        suggestion.CustomData["PropertyDefType"] = ((int)propDef.DataType).ToString();
                        suggestion.CustomData["DealWithMultipleValues"] = ((int)batchAction.DealWithMultipleValues).ToString();
                        // The assembly-qualified name lets TryGetSuggestionType find the type
                        // again with Type.GetType.
                        suggestion.CustomData["SuggestionType"] = suggestion.GetType().AssemblyQualifiedName;

                        if (dict.ContainsKey(term))
                        {
                            dict[term].Add(suggestion);
                        }
                        else
                        {
                            dict[term] = new List<MetadataSuggestion>() { suggestion };
                        }
                    }
                }
            }
        }

        return dict;
    }

    /// <summary>
    /// Folds the term's list pairwise. The strict &gt; keeps the later suggestion on ties, so
    /// confidences 0.8, 0.9, 0.9 return the third. An unknown term throws KeyNotFoundException, and
    /// an empty list throws InvalidOperationException.
    /// </summary>
    public static MetadataSuggestion GetSuggestionWithHighestConfidence(Dictionary<string, List<MetadataSuggestion>> suggestionsByTerm, string term)
    {
        return suggestionsByTerm[term].Aggregate((x1, x2) => x1.Confidence > x2.Confidence ? x1 : x2);
    }

    /// <summary>
    /// Flattens the collections in order, skipping a suggestion that has CustomData and ValueEquals
    /// one already kept. Suggestions without CustomData are always kept. The list is then turned
    /// into a HashSet, which also drops entries equal under the type's Equals and does not promise
    /// the original order.
    /// </summary>
    public static IEnumerable<MetadataSuggestion> GetUniqueSuggestionsFromCollectionList(List<MetadataSuggestionCollection> suggestionCollections)
    {
        List<MetadataSuggestion> uniqueSuggestions = new List<MetadataSuggestion>();
        foreach(var collection in suggestionCollections)
        {
            foreach(var suggestion in collection)
            {
                bool addSuggestion = true;
                // The scan does not stop at the first match; one match is enough to skip the
                // suggestion.
                foreach(var matchingSuggestion in uniqueSuggestions)
                {
                    if(suggestion.CustomData != null && suggestion.ValueEquals(matchingSuggestion))
                    {
                        addSuggestion = false;
                    }
                }
                if(addSuggestion)
                {
                    uniqueSuggestions.Add(suggestion);
                }
            }
        }

        return uniqueSuggestions.ToHashSet();
    }

    
    /// <summary>
    /// Filters the metadata result to only include suggestions that map to MF properties and are above the accepted confidence threshold.
    /// </summary>
    public static MetadataResult FilterByConfidenceThreshold(MFilesAPI.Vault vault, MetadataResult metadataResult, MFilesAPI.ObjectVersionAndProperties ovaps, CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.ConfidenceThreshold threshold)
    {
        var result = new MetadataSuggestionCollection();
        // An undefined threshold makes ConvertConfidence throw ArgumentException before any
        // suggestion is examined.
        var acceptedConf = ConvertConfidence(threshold);

        foreach (MetadataSuggestion suggestion in metadataResult.Suggestions)
        {
            // if the threshold is set to AcceptAnyConfidence then we don't need to check the confidence and converted (acceptedConf) will be null.
            var isAboveConf = acceptedConf.HasValue ? suggestion.Confidence >= acceptedConf : true;

            // If the 'Type' (e.g. Category) is not in our mapping configuration, we don't care about it. Skip.
            if (!TryGetPropertyDefId(suggestion, out _))
                continue;

            // Inclusive comparison: with AcceptModerateOrHigherConfidence (0.75), a suggestion at
            // 0.75 is kept and one at 0.74 is dropped.
            if (isAboveConf)
                result.Add(suggestion);
        }

        // The input result is left unchanged; a new result wraps the kept suggestions.
        return new MetadataResult(result);
    }

    /// <summary>
    /// Maps the threshold to the lowest accepted confidence. Null for AcceptAnyConfidence means no
    /// confidence check is made.
    /// </summary>
    private static double? ConvertConfidence(CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.ConfidenceThreshold confidenceThreshold)
    {
        return confidenceThreshold switch
        {
            CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.ConfidenceThreshold.AcceptAnyConfidence       => null,
            CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.ConfidenceThreshold.AcceptModerateOrHigherConfidence => 0.75,
            CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.ConfidenceThreshold.AcceptOnlyHighConfidence         => 0.85,
            CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.ConfidenceThreshold.AcceptOnlyFactConfidence        => 0.95,
            _ => throw new ArgumentException("confidenceThreshold")
        };
    }
}
