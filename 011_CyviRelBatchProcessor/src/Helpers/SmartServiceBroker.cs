/*
 * Turns metadata suggestions from an intelligence service into vault property values for a batch
 * action. FilterSuggestionsByMultiplicitySettings groups suggestions by target property or type
 * and applies the action's policy for several values. It uses ShouldAddSuggestion,
 * ShouldAddBasedOnConfidenceRank and CompareRanks to drop duplicates and keep the better
 * extractor. MapPropertyValues maps the surviving suggestions onto properties through the action's
 * mappings, building lookups and sometimes adding value list items. GetChangedPropertyValues
 * compares values with an object's current ones and keeps only real changes. Property definitions
 * fetched by GetPropertyDef are cached in CachedPropertyDefs, which the duplicate checks also
 * read, so those checks only know the types of properties already fetched.
 */
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Scenarios.Configuration;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Extensibility.IntelligenceServices;
using System;
using MFilesAPI;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Common;
using CyviRel.Extensibility.Applications;
using Polly;
using CyviRel.BatchProcessor.Scenarios;
using CyviRel.BatchProcessor.Components;

namespace CyviRel.BatchProcessor.Helpers
{
    public class SmartServiceBroker
    {
        /// <summary>
        /// Receives diagnostics tied to an object, such as a group skipped by the multiple-values
        /// policy or a suggested item that cannot be created.
        /// </summary>
        private readonly IMessageSink messageSink;

        /// <summary>
        /// Collects per-instance messages; GetPropertyDef reports vault lookup failures here under
        /// the caller's instance id.
        /// </summary>
        private readonly IBatchProcessorService batchProcessorService = null;

        /// <summary>
        /// Keyed by property definition id. GetPropertyDef fills it, and ShouldAddSuggestion reads
        /// it to spot multi-value properties. Failed lookups are not stored, so they are tried
        /// again on the next call.
        /// </summary>
        public Dictionary<int, PropertyDef> CachedPropertyDefs { get; set; } = new Dictionary<int, PropertyDef>();
        public Dictionary<int, int[]> CachedClassWorkflows { get; set; } = new Dictionary<int, int[]>();

        /// <summary>
        /// Custom data key naming the extractor that produced a suggestion. When it is present,
        /// grouping changes and suggestions compete by confidence and rank.
        /// </summary>
        private const string ExtractorAlias = "ExtractorAlias";
        /// <summary>
        /// Custom data key whose string value is the id of the property a suggestion targets; it
        /// overrides the mapping's property.
        /// </summary>
        private const string PropertyDefId = "PropertyDefId";

        public SmartServiceBroker(IMessageSink messageSink, IBatchProcessorService batchProcessorService)
        {
            // Starts with empty caches for a broker that resolves property definitions on its own.
            this.CachedPropertyDefs = new Dictionary<int, PropertyDef>();
            this.CachedClassWorkflows = new Dictionary<int, int[]>();
            this.messageSink = messageSink;
            this.batchProcessorService = batchProcessorService;
        }

        public SmartServiceBroker(Dictionary<int, PropertyDef> cachedPropertyDefs, Dictionary<int, int[]> cachedClassWorkflows, IMessageSink messageSink, IBatchProcessorService batchProcessorService)
        {
            // The dictionaries are used as given, not copied, so entries this broker adds are seen
            // by whoever else holds them, and the reverse.
            this.CachedPropertyDefs = cachedPropertyDefs;
            this.CachedClassWorkflows = cachedClassWorkflows;
            this.messageSink = messageSink;
            this.batchProcessorService = batchProcessorService;
        }

		/// <summary>
		/// Returns the new values that should be written. A value is kept when the object has no
		/// current non-empty value for its property, when the property is the built-in Class, or
		/// when overWriteProperties is true and the value differs. For example, with overwriting
		/// off, a current title "A" and a new title "B" give nothing, while an empty current title
		/// gives the new one.
		/// </summary>
		public List<PropertyValue> GetChangedPropertyValues(
			PropertyValues currentPropertyValues,
			PropertyValues newPropertyValues,
			bool overWriteProperties)
		{
			var modifiedValues = new List<PropertyValue>();

			// Go over the new values.
			foreach (PropertyValue newPropertyValue in newPropertyValues)
			{
				var currentPropertyValue = currentPropertyValues.SearchForPropertyEx(newPropertyValue.PropertyDef, true);

				// The Class property bypasses this whole block, so a new class value is returned
				// whatever overWriteProperties says.
				if (currentPropertyValue != null && !currentPropertyValue.TypedValue.IsNULL() && currentPropertyValue.PropertyDef != (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass) // If we had a value, do some comparison.
				{
					// With overwriting off, any existing non-empty value is left alone even when
					// the suggestion differs.
					if(!overWriteProperties && currentPropertyValue.PropertyDef != (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)
                    {
						//we are not overwriting existing properties with suggestions
						continue;
					}

					// The value exists. Let's see that it's different.
					switch (currentPropertyValue.TypedValue.DataType)
					{
						// In these cases a break from the switch reaches the Add below, while
						// continue skips the property. The comparison is chosen by the current
						// value's data type.
						case MFDataType.MFDatatypeLookup:
							// Compare the lookup ids of the current and the new value.
							if ( !newPropertyValue.TypedValue.GetLookupID().Equals(currentPropertyValue.TypedValue.GetLookupID()))
								break;

							// Otherwise we keep going.
							continue;

						// Two sets holding the same lookups in any order count as unchanged;
						// otherwise the raw values are compared as a fallback.
						case MFDataType.MFDatatypeMultiSelectLookup:
							if (MultiSelectLookupsAreEqual(currentPropertyValue, newPropertyValue))
                            {
								// They're the same, we don't add this to the list and go to the next property.
								continue;
							}
							if (!currentPropertyValue.TypedValue.Value.Equals(newPropertyValue.TypedValue.Value))
                            {
								// The values differ, break, so we add the property value.
								break;
							}
							continue;

							// Every data type not handled above is compared through Equals on the
							// underlying values.
							default:
							  // Otherwise we'll do a simple comparison using 'value.Value'
							  //to see if it's the same
							if (!currentPropertyValue.TypedValue.Value.Equals(newPropertyValue.TypedValue.Value))
              {
								// The values differ, break, so we add the property value.
							break;
							}
							continue;

					}
				}

				// If we went here, we want to add the value into the modified values list.
				modifiedValues.Add(newPropertyValue);
			}

			// Return the changed property values.
			return modifiedValues;
		}

		/// <summary>
		/// Gives a lookup a string key for comparisons: the external repository id when one is set,
		/// otherwise the internal item id. This lets managed and unmanaged objects be matched the
		/// same way.
		/// </summary>
		public string GetStringIdForLookup(Lookup x)
		{
			if (!string.IsNullOrWhiteSpace(x.ExternalRepositoryObjectID))
				return x.ExternalRepositoryObjectID;
			return x.Item.ToString();
		}

		/// <summary>
		/// Checks that both property values are multi-select lookups and have the exact same items
		/// </summary>
		/// <param name="pv1">PropertyValue in vault</param>
		/// <param name="pv2">PropertyValue from a suggestion</param>
		/// <returns>True if both values hold the same lookups</returns>
		internal bool MultiSelectLookupsAreEqual(PropertyValue pv1, PropertyValue pv2)
		{
			if (pv1.TypedValue.DataType != MFDataType.MFDatatypeMultiSelectLookup || pv2.TypedValue.DataType != MFDataType.MFDatatypeMultiSelectLookup)
				return false;

			var pv1Lookups = pv1.TypedValue.GetValueAsLookups();
			var pv2Lookups = pv2.TypedValue.GetValueAsLookups();

			// Equal counts, plus every pv1 lookup being found in pv2, count as equality; order
			// does not matter.
			if (pv1Lookups.Count != pv2Lookups.Count)
			{
				// not the same
				return false;
			}

			// The nested scan compares string ids, so its cost grows with the product of both
			// counts.
			foreach (Lookup pv1Lookup in pv1Lookups)
			{
				var pv1LookupStringId = GetStringIdForLookup(pv1Lookup);

				var exists = false;
				foreach (Lookup pv2Lookup in pv2Lookups)
				{
					var pv2LookupStringId = GetStringIdForLookup(pv2Lookup);
					if (pv1LookupStringId.Equals(pv2LookupStringId))
                    {
						exists = true;
						break;
                    }
				}

				if (!exists)
				{
					// this lookup doesn't exist, so moving on 
					return false; 
				}
			}
			return true;
		}

		/// <summary>
		/// Builds a lookup that points at the latest version of the object. Unmanaged objects are
		/// identified by external repository name and id, managed ones by internal id.
		/// </summary>
		internal Lookup CreateLookupFromObjId(ObjID objId)
        {
			Lookup lookup = new Lookup();
			lookup.ObjectType = objId.Type;
			lookup.SetLatestVersion();
			if (objId.IsUnmanaged())
			{
				lookup.ExternalRepositoryName = objId.ExternalRepositoryName;
				lookup.ExternalRepositoryObjectID = objId.ExternalRepositoryObjectID;
			}
			else
			{
				lookup.Item = objId.ID;
			}
			return lookup;
		}

        /// <summary>
        /// Returns the definition from the cache, or fetches it from the permanent vault and caches
        /// it. On any exception it logs through batchProcessorService and returns null. The
        /// suggestion loop in MapPropertyValues treats that null by skipping the suggestion.
        /// </summary>
        public PropertyDef GetPropertyDef(int propertyDef, IApplicationContext applicationContext, string instanceId)
        {
			PropertyDef propDef;

			// Do we have it already?
			if (CachedPropertyDefs.TryGetValue(propertyDef, out propDef))
				return propDef;

            try
            {
                // Get it.
                PropertyDef prop = applicationContext.PermanentVault.PropertyDefOperations.GetPropertyDef(propertyDef);
                CachedPropertyDefs[propertyDef] = prop;

                return prop;
            }
            catch (Exception)
            {
                // Failed to get it.
                batchProcessorService.AddMsg(instanceId, "Failed to get property - " + propertyDef);
                return null;
            }
            

		}

		/// <summary>
		/// Builds the property values for one object from the filtered suggestions. For each usable
		/// mapping, each matching suggestion becomes a value of its target property. Single-value
		/// types go straight into the result. Multi-line text and multi-select suggestions are
		/// collected and handled after the suggestion loop. Multi-select values from all mappings
		/// are merged and deduplicated at the end.
		/// </summary>
		public PropertyValues MapPropertyValues(BatchAction batchAction, MetadataResult filteredMetadataResult, IApplicationContext applicationContext, string instanceId, ObjID objIdInQuestion = null)
		{
			// Multi-select values gathered across all mappings; they are merged per property
			// before being appended to retVal.
			List<PropertyValue> propertyValuesToAdd = new List<PropertyValue>();

			PropertyValues retVal = new PropertyValues();

			foreach (Mapping propertyValueMapping in batchAction.PropertyValueMappings)
			{
				// Mappings without a term or a property are ignored.
				if (string.IsNullOrWhiteSpace(propertyValueMapping.SuggestionMappingTerm) || propertyValueMapping.MfProperty == null)
					continue;

				List<TextValueMetadataSuggestion> textSuggestions = new List<TextValueMetadataSuggestion>();
				List<VaultReferenceMetadataSuggestion> vaultReferenceSuggestions = new List<VaultReferenceMetadataSuggestion>();
				int propertyDefId = (int)propertyValueMapping.MfProperty;
				PropertyDef prop = GetPropertyDef(propertyDefId, applicationContext, instanceId);
				// The mapping's own property is kept aside so that each suggestion starts from it
				// again, even after an earlier suggestion overrode it.
				int mappedPropertyDefId = propertyDefId;
				PropertyDef mappedProp = prop;

				foreach (MetadataSuggestion suggestion in filteredMetadataResult.Suggestions)
				{
					propertyDefId = mappedPropertyDefId;
					prop = mappedProp;
					bool useMappedProperty = true;
					int customPropertyDefId = -1;
					bool hasCustomPropertyDef = SuggestionHelper.TryGetPropertyDefId(suggestion, out customPropertyDefId);

					// A suggestion is considered when its type equals the mapping term, when the
					// term is GUID and the type parses as a Guid, or when it names its own
					// property. The last case lets such suggestions pass under every mapping.
					if (!(IsGuidSuggestion(suggestion.Type, propertyValueMapping.SuggestionMappingTerm) || suggestion.Type.Equals(propertyValueMapping.SuggestionMappingTerm) || hasCustomPropertyDef))
						continue;

					if (suggestion.CustomData != null)
					{
						// A suggestion whose only custom data is the extractor alias uses the
						// mapping's property and skips the resolution check below. A suggestion
						// carrying a property id uses that property instead.
						if (suggestion.CustomData.Count == 1 && suggestion.CustomData.ContainsKey(ExtractorAlias))
						{
							useMappedProperty = false;
						}
						else if (hasCustomPropertyDef)
						{
							// the suggestion names its own property
							propertyDefId = customPropertyDefId;
							// The overriding property def applies to this suggestion only.
							prop = GetPropertyDef(propertyDefId, applicationContext, instanceId);
							useMappedProperty = false;
						}
					}

					// Otherwise the mapping's property must be resolved and must not be an object
					// id, or the suggestion is dropped.
					if (useMappedProperty && !(propertyValueMapping.MfProperty != null && propertyValueMapping.MfProperty.IsResolved && !propertyValueMapping.MfProperty.IsObjID))
						continue;

					// A null definition means GetPropertyDef failed for this id.
					if (prop == null)
						continue;

					bool appendToExisting = false;
					// A single-value property keeps only the first matching suggestion, unless the
					// action asks for all values, which sets appendToExisting. Multi-line text and
					// multi-select skip this check because they are assembled later.
					if (prop.DataType != MFDataType.MFDatatypeMultiLineText && prop.DataType != MFDataType.MFDatatypeMultiSelectLookup)
					{
						bool alreadySet = false;
						// PropertyValues is indexed from 1, so the loop runs from 1 through Count.
						for (int i = 1; i <= retVal.Count; i++)
						{
							if (propertyDefId == retVal[i].PropertyDef)
							{
								if (batchAction.DealWithMultipleValues == DealWithMultipleValuesType.SetAllValuesWhenApplicableWithDuplicates ||
									batchAction.DealWithMultipleValues == DealWithMultipleValuesType.SetAllValuesWhenApplicableWithoutDuplicates)
								{
									appendToExisting = true;
									break;
								}
								alreadySet = true;
								break;
							}
						}
						if (alreadySet)
							continue;
					}

					if (suggestion is TextValueMetadataSuggestion && prop.DataType == MFDataType.MFDatatypeText)
					{
						// Appending joins texts with a comma: an existing "Acme" and a new "Beta"
						// become "Acme, Beta". The old value is removed and the updated one added
						// back.
						if (appendToExisting)
						{
							PropertyValue existingValue = retVal.RemoveProperty(propertyDefId);
							string text = existingValue.GetValueAsUnlocalizedText();
							text = text + ", " + (suggestion as TextValueMetadataSuggestion).DisplayValue;
							existingValue.Value.SetValue(prop.DataType, text);
							retVal.Add(retVal.Count, existingValue);
						}
						else
						{
							PropertyValue textValue = new PropertyValue();
							textValue.PropertyDef = propertyDefId;
							textValue.Value.SetValue(prop.DataType, (suggestion as TextValueMetadataSuggestion).DisplayValue);
							retVal.Add(retVal.Count, textValue);
						}
					}
					else if (suggestion is BooleanValueMetadataSuggestion && prop.DataType == MFDataType.MFDatatypeBoolean)
					{
						PropertyValue booleanValue = new PropertyValue();
						booleanValue.PropertyDef = propertyDefId;
						booleanValue.Value.SetValue(prop.DataType, (suggestion as BooleanValueMetadataSuggestion).BooleanValue);
						retVal.Add(retVal.Count, booleanValue);
					}
					else if (suggestion is TextValueMetadataSuggestion && prop.DataType == MFDataType.MFDatatypeMultiSelectLookup)
					{
						// Collected now and resolved to a lookup after all suggestions, since it
						// needs a value list search or a new item.
						textSuggestions.Add(suggestion as TextValueMetadataSuggestion);
					}
					else if (suggestion is VaultReferenceMetadataSuggestion && prop.DataType == MFDataType.MFDatatypeLookup)
					{
						PropertyValue lookupValue = new PropertyValue();
						lookupValue.PropertyDef = propertyDefId;
						ObjID objId = (suggestion as VaultReferenceMetadataSuggestion).ObjId;
						Lookup lookup = CreateLookupFromObjId(objId);
						lookupValue.Value.SetValueToLookup(lookup);
						retVal.Add(retVal.Count, lookupValue);
					}
					else if (suggestion is TextValueMetadataSuggestion && prop.DataType == MFDataType.MFDatatypeMultiLineText)
					{
						// Each collected multi-line text later becomes its own property value.
						textSuggestions.Add(suggestion as TextValueMetadataSuggestion);
					}
					else if (suggestion is VaultReferenceMetadataSuggestion && prop.DataType == MFDataType.MFDatatypeMultiSelectLookup)
					{
						// References for multi-select properties are grouped per property after
						// the loop, so several suggestions become one value with several lookups.
						vaultReferenceSuggestions.Add(suggestion as VaultReferenceMetadataSuggestion);
					}
					else if (suggestion is DateValueMetadataSuggestion && prop.DataType == MFDataType.MFDatatypeDate)
					{
						var dateSuggestion = suggestion as DateValueMetadataSuggestion;
						PropertyValue dateValue = new PropertyValue();
						dateValue.PropertyDef = propertyDefId;
						// Year, month and day are cast to int; an impossible date such as month 13
						// makes the DateTime constructor throw.
						DateTime dateTime = new DateTime((int)dateSuggestion.Year, (int)dateSuggestion.Month, (int)dateSuggestion.Day);
						dateValue.Value.SetValue(prop.DataType, dateTime);
						retVal.Add(retVal.Count, dateValue);
					}
					else if (suggestion is TimeValueMetadataSuggestion && prop.DataType == MFDataType.MFDatatypeTime)
					{
						var timeSuggestion = suggestion as TimeValueMetadataSuggestion;
						PropertyValue timeValue = new PropertyValue();
						timeValue.PropertyDef = propertyDefId;
						// A default DateTime is midnight on 1 January of year 1, so only the time
						// of day carries meaning. Hour 14, minute 5 and second 0 give 14:05:00 on
						// that date.
						DateTime epoch = new DateTime();
						DateTime dateTime = epoch.AddHours(timeSuggestion.Hour).AddMinutes(timeSuggestion.Minute).AddSeconds(timeSuggestion.Second);
						timeValue.Value.SetValue(prop.DataType, dateTime);
						retVal.Add(retVal.Count, timeValue);
					}
					else if (suggestion is DoubleValueMetadataSuggestion && prop.DataType == MFDataType.MFDatatypeFloating)
					{
						PropertyValue doubleValue = new PropertyValue();
						doubleValue.PropertyDef = propertyDefId;
						doubleValue.Value.SetValue(prop.DataType, (suggestion as DoubleValueMetadataSuggestion).DoubleValue);
						retVal.Add(retVal.Count, doubleValue);
					}
					else if (suggestion is IntValueMetadataSuggestion && prop.DataType == MFDataType.MFDatatypeInteger)
					{
						PropertyValue intValue = new PropertyValue();
						intValue.PropertyDef = propertyDefId;
						intValue.Value.SetValue(prop.DataType, (suggestion as IntValueMetadataSuggestion).IntegerValue);
						retVal.Add(retVal.Count, intValue);
					}
				}

				if (textSuggestions.Count > 0)
				{
					// Each text suggestion resolves its property again, because any of them may
					// name a property other than the mapping's.
					foreach (TextValueMetadataSuggestion item in textSuggestions)
					{
						int itemPropertyDefId = -1;
						// Each text suggestion may name its own property; that choice applies to
						// this item only.
						propertyDefId = mappedPropertyDefId;
						prop = mappedProp;
						if (SuggestionHelper.TryGetPropertyDefId(item, out itemPropertyDefId))
						{
							propertyDefId = itemPropertyDefId;
							prop = GetPropertyDef(propertyDefId, applicationContext, instanceId);
						}

						// Multi-line text is appended at the end of the result, one value per
						// suggestion, without merging.
						if (prop.DataType == MFDataType.MFDatatypeMultiLineText)
						{
							PropertyValue multiLineTextProperty = new PropertyValue();
							multiLineTextProperty.PropertyDef = propertyDefId;
							multiLineTextProperty.Value.SetValue(prop.DataType, item.DisplayValue);
							retVal.Add(-1, multiLineTextProperty);
						}
						else if (prop.DataType == MFDataType.MFDatatypeMultiSelectLookup)
						{
							// match the name of the value list item with the suggested text
							ValueListItems listItems = applicationContext.PermanentVault.ValueListItemOperations.GetValueListItems(prop.ValueList, false, MFExternalDBRefreshType.MFExternalDBRefreshTypeNone);

							ObjID objIdForNewListItem = null;
							foreach (ValueListItem listItem in listItems)
							{
								// Names are matched case-insensitively, and the first match wins.
								if (listItem.Name.ToLower() == item.DisplayValue.ToLower())
								{
									objIdForNewListItem = listItem.ObjID;
									break;
								}
							}

							if (objIdForNewListItem != null)
							{
								Lookups pLookups = new Lookups();
								pLookups.Add(-1, CreateLookupFromObjId(objIdForNewListItem));
								PropertyValue pValue = new PropertyValue();
								pValue.PropertyDef = propertyDefId;
								pValue.Value.SetValueToMultiSelectLookup(pLookups);
								propertyValuesToAdd.Add(pValue);
							}
							else
							{
								ObjType objType = applicationContext.PermanentVault.ValueListOperations.GetValueList(prop.ValueList);
								// A value list backed by a real object type gets no new item; the
								// suggestion is reported and dropped.
								if (objType.RealObjectType)
								{
									messageSink.ReportDiagnosticsMessage("Cannot add suggested property as there is no existing \"" + item.DisplayValue + "\" object for object type \"" + objType.NameSingular + "\" (ID: " + prop.ValueList.ToString() + ")", objIdInQuestion);
								}
								else
								{
									// For a plain value list, a new item named with the suggested
									// text is added to the vault at once, and the lookup points to
									// it.
									ValueListItem valueListItem = new ValueListItem();
									valueListItem.Name = item.DisplayValue;
									valueListItem = applicationContext.PermanentVault.ValueListItemOperations.AddValueListItem(prop.ValueList, valueListItem, false);
									Lookups pLookups = new Lookups();
									pLookups.Add(-1, CreateLookupFromObjId(valueListItem.ObjID));
									PropertyValue pValue = new PropertyValue();
									pValue.PropertyDef = propertyDefId;
									pValue.Value.SetValueToMultiSelectLookup(pLookups);
									propertyValuesToAdd.Add(pValue);
								}
							}
						}
					}
				}

				// Only references whose target property is a multi-select lookup were collected.
				// Suggestions are grouped by their own target property def, or the mapping's.
				if (vaultReferenceSuggestions.Count > 0)
				{
					Dictionary<int, List<Lookup>> lookupsByPropertyDef = new Dictionary<int, List<Lookup>>();
					foreach (VaultReferenceMetadataSuggestion item in vaultReferenceSuggestions)
					{
						int targetPropertyDefId = mappedPropertyDefId;
						int itemPropertyDefId = -1;
						if (SuggestionHelper.TryGetPropertyDefId(item, out itemPropertyDefId))
						{
							targetPropertyDefId = itemPropertyDefId;
						}

						if (!lookupsByPropertyDef.ContainsKey(targetPropertyDefId))
						{
							lookupsByPropertyDef.Add(targetPropertyDefId, new List<Lookup>());
						}
						lookupsByPropertyDef[targetPropertyDefId].Add(CreateLookupFromObjId(item.ObjId));
					}

					// Produces one multi-select value per property, with lookups in the order the
					// suggestions arrived.
					foreach (KeyValuePair<int, List<Lookup>> entry in lookupsByPropertyDef)
					{
						PropertyValue pValue = new PropertyValue();
						pValue.PropertyDef = entry.Key;
						Lookups pLookups = new Lookups();
						for (int i = 0; i < lookupsByPropertyDef[entry.Key].Count; i++)
						{
							pLookups.Add(i, lookupsByPropertyDef[entry.Key][i]);
						}
						pValue.Value.SetValueToMultiSelectLookup(pLookups);
						propertyValuesToAdd.Add(pValue);
					}
				}
			}

			if (propertyValuesToAdd.Count > 0)
			{
				// Values for the same property from different mappings or suggestions are merged:
				// the first keeps its place and later lookups are appended to it.
				List<PropertyValue> finalListOfProperties = new List<PropertyValue>();
				foreach (var item in propertyValuesToAdd)
				{
					// check if it already exists
					if (finalListOfProperties.Exists(x => x.PropertyDef == item.PropertyDef))
					{
						PropertyValue pv = finalListOfProperties.First(x => x.PropertyDef == item.PropertyDef);
						Lookups existingLookups = pv.Value.GetValueAsLookups();
						existingLookups.AddRange(item.Value.GetValueAsLookups());
						pv.Value.SetValueToMultiSelectLookup(existingLookups);
					}
					else
					{
						// add it
						finalListOfProperties.Add(item);
					}
				}

				// check for duplicates
				foreach (var item in finalListOfProperties)
				{
					// Lookups are made unique by DisplayID, keeping the first; for example,
					// lookups 5, 7, 5 on one property end as 5, 7.
					Lookups pvValueLookups = item.Value.GetValueAsLookups();
					var uniqueLookups = new List<Lookup>();
					foreach (Lookup lookup in pvValueLookups)
					{
						if (!uniqueLookups.Exists(x => x.DisplayID == lookup.DisplayID))
						{
							uniqueLookups.Add(lookup);
						}
					}
					Lookups results = new Lookups();
					foreach (Lookup uniqueLookup in uniqueLookups)
					{
						results.Add(-1, uniqueLookup);
					}
					item.Value.SetValueToMultiSelectLookup(results);

					// Merged multi-select values come after all single-value and multi-line values
					// in the result.
					retVal.Add(-1, item);
				}
			}

			return retVal;
		}

        /// <summary>
        /// Checks whether the suggestion type is a guid when the mapping term asks for guids
        /// </summary>
        /// <param name="suggestionType"></param>
        /// <param name="suggestionMappingTerm"></param>
        /// <returns></returns>
        private bool IsGuidSuggestion(string suggestionType, string suggestionMappingTerm)
        {
            // Only the exact term GUID enables this match, and then any suggestion type that
            // parses as a Guid qualifies.
            if (suggestionMappingTerm != "GUID")
                return false;

            if(Guid.TryParse(suggestionType, out Guid result))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Decides whether a suggestion joins the ones already accepted in filteredMetadataResult,
        /// and lists accepted ones it beats in suggestionsToRemove. Only the without-duplicates
        /// policy filters here. Duplicate values are rejected. Suggestions without a property id,
        /// or for multi-value properties, are not compared further. Among aliased suggestions,
        /// confidence decides and rank breaks ties.
        /// </summary>
        private bool ShouldAddSuggestion(
            MetadataSuggestion suggestion,
            BatchAction batchAction,
            MetadataResult filteredMetadataResult, 
            ExtractMetadataScenarioConfiguration scenarioConfiguration,
			List<MetadataSuggestion> suggestionsToRemove)
		{
            if (batchAction.DealWithMultipleValues == DealWithMultipleValuesType.SetAllValuesWhenApplicableWithoutDuplicates)
			{
				foreach (var existingSuggestion in filteredMetadataResult.Suggestions)
				{
                    // initializing to allow duplicate text/vault references
                    // if extractor aliases must be the same for duplicate text/vault ref to be removed
                    bool hasExtractorAliases = false;
					// Confidence and rank apply only when both suggestions carry custom data with
					// an alias.
					if (suggestion.CustomData != null && existingSuggestion.CustomData != null)
					{
						hasExtractorAliases = suggestion.CustomData.ContainsKey(ExtractorAlias) && existingSuggestion.CustomData.ContainsKey(ExtractorAlias);
					}

					// suggestions for different properties don't compete with each other
					if (hasExtractorAliases && suggestion.CustomData.ContainsKey(PropertyDefId) && 
						existingSuggestion.CustomData.ContainsKey(PropertyDefId) && suggestion.CustomData[PropertyDefId] != existingSuggestion.CustomData[PropertyDefId])
                    {
                        // we want to keep the values of the suggestion as they are. ex. when getting multiple company values to write to the multi text company field
						continue;
					}

					// From here on, any accepted suggestion with an equal value rejects the new
					// one.
					if (existingSuggestion.ValueEquals(suggestion))
					{
						return false;
					}

					// multi-line text and multi-select lookup properties can hold more than one value
					var suggestionPropertyId = -1;
					SuggestionHelper.TryGetPropertyDefId(suggestion, out suggestionPropertyId);

					// A suggestion without a property id is never ranked against others, nor is
					// one whose property is multi-line text or multi-select in the cache. A
					// property not yet cached is treated as single-value.
					if (suggestionPropertyId != -1)
					{
						if (CachedPropertyDefs.ContainsKey(suggestionPropertyId) &&
							(CachedPropertyDefs[suggestionPropertyId].DataType == MFDataType.MFDatatypeMultiLineText || 
                            (CachedPropertyDefs[suggestionPropertyId].DataType == MFDataType.MFDatatypeMultiSelectLookup)))
						{
							continue;
						}
					}
					else
					{
						continue;
					}
					// Without aliases on both sides, a differing value is simply kept alongside.
					if (hasExtractorAliases)
                    {
						// Equal confidence returns at once with the rank outcome, which may
						// already have removed the existing suggestion.
						if (suggestion.Confidence == existingSuggestion.Confidence)
                        {
							
							return ShouldAddBasedOnConfidenceRank(suggestion, existingSuggestion, filteredMetadataResult, scenarioConfiguration);
						}
						if (suggestion.Confidence > existingSuggestion.Confidence)
						{
							// Removal is left to the caller so that the list enumerated here does
							// not change during the loop. The scan goes on, and the caller removes
							// listed entries even if the new suggestion then loses to a later one.
							suggestionsToRemove.Add(existingSuggestion);
						}
						else
						{
							return false;
						}
					}
					
				}
				return true;
			}
			// Policies other than without-duplicates keep every suggestion.
			return true;
		}

		/// <summary>
		/// Breaks a confidence tie between two aliased suggestions by rank, through CompareRanks.
		/// In the Property scenario, both ranks use the new suggestion's property id together with
		/// each suggestion's own alias. In the VaultApplication scenario, only the alias is ranked.
		/// Any other scenario value rejects the new suggestion.
		/// </summary>
		internal bool ShouldAddBasedOnConfidenceRank(
			MetadataSuggestion suggestion,
			MetadataSuggestion existingSuggestion,
			MetadataResult filteredMetadataResult,
			ExtractMetadataScenarioConfiguration scenarioConfiguration)
        {
			// FirstOrDefault yields a null value when the key is missing.
			var suggestionAliasValue = suggestion.CustomData.FirstOrDefault(x => x.Key == ExtractorAlias).Value;
			var existingSuggestionAliasValue = existingSuggestion.CustomData.FirstOrDefault(x => x.Key == ExtractorAlias).Value;

			switch (scenarioConfiguration.VaultAppOrProperty)
			{
				case ExtractMetadataScenario.Property:
					var suggestionDefValue = suggestion.CustomData.FirstOrDefault(x => x.Key == PropertyDefId).Value;

					int suggestionRank = WellKnownVaultApps.GetRankByProperty(suggestionDefValue, scenarioConfiguration.PropertySelectionScenario, suggestionAliasValue);

					int existingSuggestionRank = WellKnownVaultApps.GetRankByProperty(suggestionDefValue, scenarioConfiguration.PropertySelectionScenario, existingSuggestionAliasValue);

					return CompareRanks(suggestionRank, existingSuggestionRank, filteredMetadataResult, existingSuggestion);

				case ExtractMetadataScenario.VaultApplication:

					int suggestionAliasRank = WellKnownVaultApps.GetRankByVaultAppName(suggestionAliasValue, scenarioConfiguration.VaultAppScenario);

					int existingSuggestionAliasRank = WellKnownVaultApps.GetRankByVaultAppName(existingSuggestionAliasValue, scenarioConfiguration.VaultAppScenario);

					return CompareRanks(suggestionAliasRank, existingSuggestionAliasRank, filteredMetadataResult, existingSuggestion);
			}

			return false;
		}

		/// <summary>
		/// Reduces a metadata result according to the action's multiple-values policy. Groups with
		/// one member pass. DoNotSetMetadata drops whole groups of two or more, with a diagnostic.
		/// Text, vault reference and property-targeted groups go one by one through
		/// ShouldAddSuggestion. Any other group keeps only its highest-confidence member.
		/// </summary>
		public MetadataResult FilterSuggestionsByMultiplicitySettings(MetadataResult metadataResult, BatchAction batchAction, ObjID objId, ExtractMetadataScenarioConfiguration scenarioConfiguration)
		{
			// suggestions grouped by target property or suggestion type
			Dictionary<string, List<MetadataSuggestion>> suggestions = new Dictionary<string, List<MetadataSuggestion>>();

			MetadataResult retVal = new MetadataResult();

			foreach (MetadataSuggestion suggestion in metadataResult.Suggestions)
			{
				// Aliased suggestions are grouped by their property id when they have one,
				// otherwise by type. For example, two aliased suggestions with property id "1020"
				// share one group even when their types differ.
				var key = suggestion.CustomData != null && suggestion.CustomData.ContainsKey(ExtractorAlias) ?
					(
						suggestion.CustomData.ContainsKey(PropertyDefId) ? suggestion.CustomData[PropertyDefId] : suggestion.Type
					)
					: suggestion.Type;

				if (suggestions.ContainsKey(key))
				{
					var firstSuggestion = suggestions[key][0];

					// verifying if it's a custom definition
					var propertyId = -1;
					// A later suggestion joins only when it has the same runtime type as the first
					// one or names its own property; otherwise it is dropped without notice.
					if (firstSuggestion.GetType() == suggestion.GetType() || SuggestionHelper.TryGetPropertyDefId(suggestion, out propertyId))
					{
						suggestions[key].Add(suggestion);
					}
				}
				else
				{
					suggestions[key] = new List<MetadataSuggestion>();
					suggestions[key].Add(suggestion);
				}
			}

			// retVal grows as groups are handled, so ShouldAddSuggestion compares each suggestion
			// against everything accepted so far, including members of other groups.
			foreach (var key in suggestions.Keys)
			{
				if (suggestions[key].Count == 1)
				{
					retVal.Suggestions.Add(suggestions[key][0]);
				}
				else if (batchAction.DealWithMultipleValues == DealWithMultipleValuesType.DoNotSetMetadata)
				{
					messageSink.ReportDiagnosticsMessage("Found 2 or more metadata suggestions for this object, skipping due to set policy.", objId);
				}
				else
				{
					var firstSuggestion = suggestions[key][0];
					var firstPropertyId = -1;
					if (firstSuggestion is VaultReferenceMetadataSuggestion || firstSuggestion is TextValueMetadataSuggestion ||
						(firstSuggestion.CustomData != null && SuggestionHelper.TryGetPropertyDefId(firstSuggestion, out firstPropertyId)))
					{
						foreach (var suggestion in suggestions[key])
						{
							List<MetadataSuggestion> suggestionsToRemove = new List<MetadataSuggestion>();
							// Removals are applied only after the check returns, using the list it
							// filled.
							if (ShouldAddSuggestion(suggestion, batchAction, retVal, scenarioConfiguration, suggestionsToRemove))
							{
								retVal.Suggestions.Add(suggestion);
							}
							if (suggestionsToRemove.Count > 0)
							{
								foreach (var itemToRemove in suggestionsToRemove)
								{
									retVal.Suggestions.Remove(itemToRemove);
								}
							}
						}
						continue;
					}

					// otherwise go with the suggestion with the highest confidence
					MetadataSuggestion bestSuggestion = suggestions[key].Aggregate((x1, x2) => x1.Confidence > x2.Confidence ? x1 : x2);
					retVal.Suggestions.Add(bestSuggestion);
				}
			}

			return retVal;
		}

        /// <summary>
        /// The lower rank wins. A lower new rank removes the existing suggestion from
        /// filteredMetadataResult at once and accepts the new one. Equal ranks keep both, and a
        /// higher new rank rejects the new one. For example, ranks 1 and 2 keep only the rank-1
        /// suggestion.
        /// </summary>
        internal bool CompareRanks(int suggestionRank, int existingSuggestionRank, MetadataResult filteredMetadataResult, MetadataSuggestion existingSuggestion)
        {
			if (suggestionRank < existingSuggestionRank)
            {
				filteredMetadataResult.Suggestions.Remove(existingSuggestion);
				return true;
			}
			else if (suggestionRank == existingSuggestionRank)
            {
				return true;
			}
			else
            {
				return false;
            }
		}
	}
}
