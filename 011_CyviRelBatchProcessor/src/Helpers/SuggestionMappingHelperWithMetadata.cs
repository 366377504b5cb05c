/*
 * Turns a filtered set of AI metadata suggestions into property values for vault objects, and tags
 * each value with metadata that marks it as set by AI, together with the suggestion's reason and
 * an optional batch id. A first pass over the suggestions maps single-valued kinds straight away,
 * matching each suggestion type to the data type of its target property definition. Suggestions
 * aimed at multi-line text or multi-select lookup properties are queued during that pass and
 * handled in later phases. Multi-select values are collected in a separate list, merged per
 * property, deduplicated by display id and then appended to the result. Vault calls are made along
 * the way to look up property definitions and value lists, and to search for or create value list
 * items.
 */
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Extensibility.Applications;
using SolviVio.Configuration.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using CyviRel.Extensibility.IntelligenceServices;

namespace CyviRel.BatchProcessor.Helpers
{
	public class SuggestionMappingHelperWithMetadata : SuggestionMappingHelper
	{
		public SuggestionMappingHelperWithMetadata() : base() { }
		
		/// <summary>
		/// Passes the cached property definitions and class workflows on to the base helper, which
		/// the GetPropertyDef lookups below then use.
		/// </summary>
		public SuggestionMappingHelperWithMetadata(Dictionary<int, PropertyDef> cachedPropertyDefs, Dictionary<int, int[]> cachedClassWorkflows) : base(cachedPropertyDefs, cachedClassWorkflows) { }
		
		/// <summary>
		/// Builds the result in stages. The main loop fills propertyValues and two queues, then
		/// queued text suggestions are resolved, then vault reference groups are built, and finally
		/// all multi-select values are merged and appended. A suggestion is skipped, with an error
		/// logged, when it lacks a property def id or a suggestion type, or when its definition
		/// cannot be loaded.
		/// </summary>
		public PropertyValueWithMetadataArray MapPropertyValuesWithMetadata(MetadataResult filteredMetadataResult, IApplicationContext applicationContext, string batchId, ILoggingContext parentLoggingContext, ObjID objIdInQuestion = null)
		{
			List<PropertyValueWithMetadata> listPropertyValue = new List<PropertyValueWithMetadata>();
			PropertyValueWithMetadataArray propertyValues = new PropertyValueWithMetadataArray();
			// Queued text suggestions for multi-select lookup and multi-line text properties, each
			// paired with its definition so that the later phase can work without looking the
			// definition up again.
			List<(TextValueMetadataSuggestion suggestion, PropertyDef mappingProperty)> multiTextSuggestions = new List<(TextValueMetadataSuggestion, PropertyDef)>();
			// Queued vault reference suggestions aimed at multi-select lookup properties, grouped
			// per definition after the main loop.
			List<(VaultReferenceMetadataSuggestion suggestion, PropertyDef mappingProperty)> multiValueLookupSuggestions = new List<(VaultReferenceMetadataSuggestion, PropertyDef)>();
			foreach (MetadataSuggestion suggestion in filteredMetadataResult.Suggestions)
			{
				if (!SuggestionFilteringHelper.TryGetPropertyDefId(suggestion, out int propertyDefId))
				{
					parentLoggingContext?.Error($"Suggestion was not properly pre-processed.");
					continue;
				}
				if (!GetPropertyDef(propertyDefId, applicationContext, parentLoggingContext, out PropertyDef mappingProperty))
				{
					parentLoggingContext?.Error($"Suggestion was not properly pre-processed.");
					continue; // Skip this suggestion
				}
				// A missing multiple-values setting falls back to keeping only the
				// highest-confidence value, and a missing strategy falls back to showing all
				// suggestions.
				if (!SuggestionFilteringHelper.TryGetDealWithMultipleValues(suggestion, out DealWithMultipleValuesType dealWithMultipleValues))
				{
					dealWithMultipleValues = DealWithMultipleValuesType.SetOnlyOneWithHighestConfidence;
				}
				if (!SuggestionFilteringHelper.TryGetMultipleSuggestionsStrategy(suggestion, out MultipleSuggestionsStrategy multipleSuggestionStrategy))
				{
					multipleSuggestionStrategy = MultipleSuggestionsStrategy.ShowAll;
				}
				if (!SuggestionFilteringHelper.TryGetSuggestionType(suggestion, out Type suggestionType))
				{
					parentLoggingContext?.Error($"Suggestion was not properly pre-processed.");
					continue; // Skip this suggestion
				}
				// The suggestion is checked against the runtime type named by its preprocessing,
				// and the converted object is what the type tests below run against.
				var convertedType = Convert.ChangeType(suggestion, suggestionType);
				var debugMessage = $"Suggestion is type: {convertedType}" +
					$" for data type" +
					$" {mappingProperty.DataType}.";
				parentLoggingContext?.Trace($"{debugMessage}");

				// canAdd only becomes true in the plain text branch, once a value for the same
				// property already exists and the setting allows several values.
				bool canAdd = false;

				// Properties with an uninitialized data type get no value, and the suggestion is
				// dropped without logging.
				if (mappingProperty.DataType != MFDataType.MFDatatypeUninitialized)
				{
					if (convertedType is BooleanValueMetadataSuggestion && mappingProperty.DataType == MFDataType.MFDatatypeBoolean)
					{
						PropertyValueWithMetadata propertyValue = new PropertyValueWithMetadata();
						propertyValue.PropertyDef = propertyDefId;
						propertyValue.Value.SetValue(mappingProperty.DataType, ((BooleanValueMetadataSuggestion)suggestion).BooleanValue);
						propertyValue = AddMetametadata(suggestion, propertyValue, batchId);
						propertyValues.Add(propertyValues.Count, propertyValue);
					}
					else if (convertedType is TextValueMetadataSuggestion && mappingProperty.DataType == MFDataType.MFDatatypeLookup)
					{
						PropertyValueWithMetadata propertyValue = ResolveValueListItemWithMetametadata(applicationContext.PermanentVault, (TextValueMetadataSuggestion)suggestion, mappingProperty, batchId);
						if (propertyValue != null)
						{
							propertyValues.Add(propertyValues.Count, propertyValue);
						}
					}
					else if (convertedType is DateValueMetadataSuggestion && mappingProperty.DataType == MFDataType.MFDatatypeDate)
					{
						PropertyValueWithMetadata propertyValue = new PropertyValueWithMetadata();
						propertyValue.PropertyDef = propertyDefId;
						// Year, month and day are cast to int. An impossible date such as month 13
						// makes the DateTime constructor throw, and nothing here catches it.
						DateTime date = new DateTime((int)((DateValueMetadataSuggestion)suggestion).Year, (int)((DateValueMetadataSuggestion)suggestion).Month, (int)((DateValueMetadataSuggestion)suggestion).Day);
						propertyValue.Value.SetValue(mappingProperty.DataType, date);
						propertyValue = AddMetametadata(suggestion, propertyValue, batchId);
						propertyValues.Add(propertyValues.Count, propertyValue);
					}
					else if (convertedType is TimeValueMetadataSuggestion && mappingProperty.DataType == MFDataType.MFDatatypeTime)
					{
						PropertyValueWithMetadata propertyValue = new PropertyValueWithMetadata();
						propertyValue.PropertyDef = propertyDefId;
						// Builds the time on top of default(DateTime). For example, hour 14,
						// minute 30 and second 5 give 0001-01-01 14:30:05, of which only the time
						// part is meaningful.
						DateTime temp = default;
						temp = temp.AddHours((double)((TimeValueMetadataSuggestion)suggestion).Hour);
						temp = temp.AddMinutes((double)((TimeValueMetadataSuggestion)suggestion).Minute);
						DateTime time = temp.AddSeconds((double)((TimeValueMetadataSuggestion)suggestion).Second);
						propertyValue.Value.SetValue(mappingProperty.DataType, time);
						propertyValue = AddMetametadata(suggestion, propertyValue, batchId);
						propertyValues.Add(propertyValues.Count, propertyValue);
					}
					else if (convertedType is DoubleValueMetadataSuggestion && mappingProperty.DataType == MFDataType.MFDatatypeFloating)
					{
						PropertyValueWithMetadata propertyValue = new PropertyValueWithMetadata();
						propertyValue.PropertyDef = propertyDefId;
						propertyValue.Value.SetValue(mappingProperty.DataType, ((DoubleValueMetadataSuggestion)suggestion).DoubleValue);
						propertyValue = AddMetametadata(suggestion, propertyValue, batchId);
						propertyValues.Add(propertyValues.Count, propertyValue);
					}
					else if (convertedType is IntValueMetadataSuggestion && mappingProperty.DataType == MFDataType.MFDatatypeInteger)
					{
						PropertyValueWithMetadata propertyValue = new PropertyValueWithMetadata();
						propertyValue.PropertyDef = propertyDefId;
						propertyValue.Value.SetValue(mappingProperty.DataType, ((IntValueMetadataSuggestion)suggestion).IntegerValue);
						propertyValue = AddMetametadata(suggestion, propertyValue, batchId);
						propertyValues.Add(propertyValues.Count, propertyValue);
					}
					else if (convertedType is VaultReferenceMetadataSuggestion)
					{
						// A vault reference to a single lookup is set at once. A reference to a
						// multi-select lookup is queued for grouping, and any other data type is
						// ignored.
						switch (mappingProperty.DataType)
						{
							case MFDataType.MFDatatypeLookup:
								PropertyValueWithMetadata propertyValue = new PropertyValueWithMetadata();
								propertyValue.PropertyDef = propertyDefId;
								var vaultReferenceMetadataSuggestion = (VaultReferenceMetadataSuggestion)suggestion;
								var objId = vaultReferenceMetadataSuggestion.ObjId;
								var lookup = CreateLookupWithMetadataFromObjId(objId, mappingProperty.ValueList, vaultReferenceMetadataSuggestion, batchId);
								propertyValue.Value.SetValueToLookup(lookup);
								propertyValues.Add(propertyValues.Count, propertyValue);
								break;
							case MFDataType.MFDatatypeMultiSelectLookup:
								multiValueLookupSuggestions.Add((suggestion as VaultReferenceMetadataSuggestion, mappingProperty));
								break;
						}
					}
					else
					{
						// We can add the property either if the property is intrinsically multi-valued or if we do not
						// want to delete any data.
						if (mappingProperty.DataType == MFDataType.MFDatatypeText)
						{
							// We now need to determine if this object already has the relevant property.
							for (int i = 1; i <= propertyValues.Count; i++)
							{
								if (propertyDefId == propertyValues[i].PropertyDef)
								{
									if (dealWithMultipleValues == DealWithMultipleValuesType.SetAllValuesWhenApplicableWithDuplicates
										|| dealWithMultipleValues == DealWithMultipleValuesType.SetAllValuesWhenApplicableWithoutDuplicates)
									{
										// In this case the deal with multiple values is one of the settings that will be expecting
										// this property to have multiple values.
										canAdd = true;
									}
									break;
								}
							}
						}
						if (convertedType is TextValueMetadataSuggestion && mappingProperty.DataType == MFDataType.MFDatatypeText)
						{
							// Special case for deduplication.
							if (canAdd)
							{
								// This lookup runs only when canAdd is true, which means the scan
								// above found a value for this property. The split result is
								// therefore expected to be non-null.
								var textPropertyValue = propertyValues.SearchForPropertyEx(propertyDefId, true);
								var textPropertyValueList = textPropertyValue?.GetValueAsUnlocalizedText().Split(',').Select(x => x.TrimStart().TrimEnd()).ToList();
								var sugVal = ((TextValueMetadataSuggestion)suggestion).DisplayValue.TrimStart().TrimEnd();
								// Existing text is split on commas and each part is trimmed before
								// comparing. For example, "Red, Blue" with the suggestion "Green"
								// becomes "Red, Blue, Green", while the suggestion "Blue" leaves
								// the text unchanged.
								if (!textPropertyValueList.Contains(sugVal))
								{
									// Try to simulate approved behaviour i.e. append values.
									var indexOfExistingPropertySub = propertyValues.IndexOf(propertyDefId);
									if (indexOfExistingPropertySub != -1)
									{
										// The combined value is removed and added back with the
										// appended text, and its metadata is replaced with the
										// latest suggestion's reason.
										PropertyValueWithMetadata existingPropertySub = propertyValues[indexOfExistingPropertySub];
										// Delete existing combined value.
										propertyValues.Remove(indexOfExistingPropertySub);
										// Append new value.
										string text = existingPropertySub.GetValueAsUnlocalizedText();
										text += ", " + ((TextValueMetadataSuggestion)suggestion).DisplayValue;
										existingPropertySub.Value.SetValue(mappingProperty.DataType, text);
										existingPropertySub = AddMetametadata(suggestion, existingPropertySub, batchId);
										propertyValues.Add(propertyValues.Count, existingPropertySub);
									}
								}
							}
							else
							{
								// This path is taken either when no value exists yet for this
								// property or when the setting keeps only one value, and it adds a
								// separate value for the suggestion.
								PropertyValueWithMetadata propertyValue = new PropertyValueWithMetadata();
								propertyValue.PropertyDef = propertyDefId;
								propertyValue.Value.SetValue(mappingProperty.DataType, ((TextValueMetadataSuggestion)suggestion).DisplayValue);
								propertyValue = AddMetametadata(suggestion, propertyValue, batchId);
								propertyValues.Add(propertyValues.Count, propertyValue);
							}
						}
						else if (convertedType is TextValueMetadataSuggestion && mappingProperty.DataType == MFDataType.MFDatatypeMultiSelectLookup)
						{
							multiTextSuggestions.Add(((TextValueMetadataSuggestion)suggestion, mappingProperty));
						}
						else if (convertedType is TextValueMetadataSuggestion && mappingProperty.DataType == MFDataType.MFDatatypeMultiLineText)
						{
							multiTextSuggestions.Add(((TextValueMetadataSuggestion)suggestion, mappingProperty));
						}
					}
				}
			}
			// This second phase runs only after every suggestion has been seen, so that appends
			// combine with any values the main loop added.
			if (multiTextSuggestions.Count > 0)
			{
				string multiTextSuggestionsMessage = $"{multiTextSuggestions.Count} multi-text value suggestions " +
					"found. Consolidating as necessary.";
				parentLoggingContext?.Trace($"{multiTextSuggestionsMessage}");
				foreach (var suggestionAndDefinition in multiTextSuggestions)
				{
					TextValueMetadataSuggestion suggestion = suggestionAndDefinition.suggestion;
					PropertyDef mappingProperty = suggestionAndDefinition.mappingProperty;
					// Every queued entry was added with one of these two data types, so this test
					// passes for each of them.
					if (mappingProperty.DataType == MFDataType.MFDatatypeMultiLineText
						|| mappingProperty.DataType == MFDataType.MFDatatypeMultiSelectLookup)
					{
						if (mappingProperty.DataType == MFDataType.MFDatatypeMultiLineText)
						{
							// Now we need to check whether the property already exists on this object.
							PropertyValueWithMetadata foundPropertyValue = null;
							foreach (PropertyValueWithMetadata propertyValue in propertyValues)
							{
								if (propertyValue.PropertyDef == mappingProperty.ID)
								{
									foundPropertyValue = propertyValue;
									break;
								}
							}
							if (foundPropertyValue != null)
							{
								var textPropertyValue = foundPropertyValue;
								// Existing multi-line text is split on newlines and trimmed to
								// detect a duplicate, and the new text is appended with ", ". For
								// example, "A" plus "B" becomes "A, B".
								var textPropertyValueList = textPropertyValue?.GetValueAsUnlocalizedText().Split(new string[] { Environment.NewLine }, StringSplitOptions.None).Select(x => x.TrimStart().TrimEnd()).ToList();
								var sugVal = suggestion.DisplayValue.TrimStart().TrimEnd();
								if (!textPropertyValueList.Contains(sugVal))
								{
									int indexOfExistingProperty = propertyValues.IndexOf(mappingProperty.ID);
									if (indexOfExistingProperty != -1)
									{
										PropertyValueWithMetadata existingProperty = propertyValues[indexOfExistingProperty];
										// Delete existing combined value.
										propertyValues.Remove(indexOfExistingProperty);
										// Append new value.
										string existingValue = existingProperty.GetValueAsUnlocalizedText();
										existingValue += ", " + suggestion.DisplayValue;
										existingProperty.Value.SetValue(mappingProperty.DataType, existingValue);
										existingProperty = AddMetametadata(suggestion, existingProperty, batchId);
										propertyValues.Add(propertyValues.Count, existingProperty);
									}
								}
							}
							else
							{
								PropertyValueWithMetadata propertyValue = new PropertyValueWithMetadata();
								propertyValue.PropertyDef = mappingProperty.ID;
								propertyValue.Value.SetValue(mappingProperty.DataType, suggestion.DisplayValue);
								propertyValue = AddMetametadata(suggestion, propertyValue, batchId);
								// No value for this property exists yet, so a new one is appended
								// to the result.
								propertyValues.Add(-1, propertyValue);
							}
						}
						else if (mappingProperty.DataType == MFDataType.MFDatatypeMultiSelectLookup)
						{
							// We need to find whether the ID for this ValueList IS an object, so look this up in the value list items.
							ValueListItems results = applicationContext.PermanentVault.ValueListItemOperations.GetValueListItems(mappingProperty.ValueList);
							ObjID propertyObjVersionId = null;
							foreach (ValueListItem result in results)
							{
								if (result.Name.ToLower() == suggestion.DisplayValue.ToLower())
								{
									// Existing value in the value list.
									propertyObjVersionId = result.ObjID;
									break;
								}
							}
							if (propertyObjVersionId != null)
							{
								var lookups = new LookupsWithMetadata();
								var lookupWithMetadata = CreateLookupWithMetadataFromObjId(propertyObjVersionId, mappingProperty.ValueList, suggestion, batchId);
								lookups.Add(-1, lookupWithMetadata);
								PropertyValueWithMetadata propertyValue = new PropertyValueWithMetadata();
								propertyValue.PropertyDef = mappingProperty.ID;
								propertyValue.Value.SetValueToMultiSelectLookup(lookups);
								// Multi-select values go into listPropertyValue and not straight
								// into the result, so that the final phase can merge them with
								// others for the same property.
								listPropertyValue.Add(propertyValue);
							}
							else
							{
								// This object does not exist in M-Files yet, so we will create it.
								var objType = applicationContext.PermanentVault.ValueListOperations.GetValueList(mappingProperty.ValueList);
								// Items can only be created for plain value lists. When the list
								// is a real object type, a warning is logged and the suggestion
								// adds nothing.
								if (objType.RealObjectType)
								{
									string errorMessage = "Cannot add suggested property as there is no existing \"" + suggestion.DisplayValue + "\" object for object type \"" + objType.NameSingular + "\" (ID: " + mappingProperty.ValueList.ToString() + ")";
									parentLoggingContext?.Warn($"{errorMessage}");
								}
								else
								{
									ValueListItem newObject = new ValueListItem();
									newObject.Name = suggestion.DisplayValue;
									// Note that this will fail silently if you try and add an existing object while ignoring the output -- this is why we do the search above.
									newObject = applicationContext.PermanentVault.ValueListItemOperations.AddValueListItem(mappingProperty.ValueList, newObject);
									var lookups = new LookupsWithMetadata();
									var lookupWithMetadata = CreateLookupWithMetadataFromObjId(newObject.ObjID, mappingProperty.ValueList, suggestion, batchId);
									lookups.Add(-1, lookupWithMetadata);
									PropertyValueWithMetadata propertyValue = new PropertyValueWithMetadata();
									propertyValue.PropertyDef = mappingProperty.ID;
									propertyValue.Value.SetValueToMultiSelectLookup(lookups);
									listPropertyValue.Add(propertyValue);
								}
							}
						}
					}
				}
			}
			if (multiValueLookupSuggestions.Count > 0)
			{
				string multiValueLookupMessage = $"{multiValueLookupSuggestions.Count} multi-select value " +
					"suggestions found. Consolidating.";
				parentLoggingContext?.Trace($"{multiValueLookupMessage}");
				// Groups the vault references per definition. A pair of ObjID and suggestion that
				// is already in a group is not added twice.
				Dictionary<PropertyDef, List<(ObjID objId, VaultReferenceMetadataSuggestion suggestion)>> groupedSuggestions = new Dictionary<PropertyDef, List<(ObjID, VaultReferenceMetadataSuggestion)>>();
				foreach ((MetadataSuggestion suggestion, PropertyDef propertyDef) suggestionAndDefinition in multiValueLookupSuggestions)
				{
					var baseSuggestion = suggestionAndDefinition.suggestion;
					PropertyDef definition = suggestionAndDefinition.propertyDef;
					if (baseSuggestion is VaultReferenceMetadataSuggestion)
					{
						VaultReferenceMetadataSuggestion suggestion = baseSuggestion as VaultReferenceMetadataSuggestion;
						if (!groupedSuggestions.ContainsKey(definition))
						{
							groupedSuggestions.Add(definition, new List<(ObjID, VaultReferenceMetadataSuggestion)>());
						}
						if (!groupedSuggestions[definition].Contains((suggestion.ObjId, suggestion)))
						{
							groupedSuggestions[definition].Add((suggestion.ObjId, suggestion));
						}
					}
				}
				foreach (KeyValuePair<PropertyDef, List<(ObjID, VaultReferenceMetadataSuggestion)>> entry in groupedSuggestions)
				{
					PropertyValueWithMetadata propertyValue = new PropertyValueWithMetadata();
					propertyValue.PropertyDef = entry.Key.ID;
					LookupsWithMetadata lookups = new LookupsWithMetadata();
					// Every grouped reference becomes one lookup, and each lookup keeps its own
					// suggestion's reason as its metadata.
					for (int i = 0; i < groupedSuggestions[entry.Key].Count; i++)
					{
						var lookup = CreateLookupWithMetadataFromObjId(groupedSuggestions[entry.Key][i].Item1, entry.Key.ValueList, entry.Value[i].Item2, batchId);
						lookups.Add(i, lookup);
					}
					propertyValue.Value.SetValueToMultiSelectLookup(lookups);
					listPropertyValue.Add(propertyValue);
				}
			}
			// Values for the same property def id are merged by appending the later entry's
			// lookups to the first entry. Lookups are then deduplicated by DisplayID, keeping the
			// first occurrence, so lookups with ids 5, 7 and 5 end up as 5 and 7.
			if (listPropertyValue.Count > 0)
			{
				string multiSelectMessage = $"{listPropertyValue.Count} multi-select properties before " +
					"deduplication.";
				parentLoggingContext?.Trace($"{multiSelectMessage}");
				// Holds one entry per property def id. Later entries with the same id are folded
				// into the first.
				List<PropertyValueWithMetadata> list = new List<PropertyValueWithMetadata>();
				foreach (var propertyValueWithMetadata in listPropertyValue)
				{
					if (list.Exists(x => x.PropertyDef == propertyValueWithMetadata.PropertyDef))
					{
						var existingPropertyWithMetadata = list.First(x => x.PropertyDef == propertyValueWithMetadata.PropertyDef);
						// The merged lookups are read out, extended and written back with
						// SetValueToMultiSelectLookup, so the change reaches the stored value.
						var existingLookups = existingPropertyWithMetadata.Value.GetValueAsLookups();
						var newLookups = propertyValueWithMetadata.Value.GetValueAsLookups();
						int id = 0;
						foreach (LookupWithMetadata lookup in newLookups)
						{
							existingLookups.Add(id, lookup);
							id++;
						}
						existingPropertyWithMetadata.Value.SetValueToMultiSelectLookup(existingLookups);
					}
					else
					{
						list.Add(propertyValueWithMetadata);
					}
				}
				foreach (var property in list)
				{
					LookupsWithMetadata lookups = property.Value.GetValueAsLookups();
					List<LookupWithMetadata> addedLookups = new List<LookupWithMetadata>();
					foreach (LookupWithMetadata lookup in lookups)
					{
						// Only the first lookup with a given DisplayID is kept, so the metadata of
						// later duplicates is dropped.
						if (!addedLookups.Exists(x => x.DisplayID == lookup.DisplayID))
						{
							addedLookups.Add(lookup);
						}
					}
					LookupsWithMetadata finalLookups = new LookupsWithMetadata();
					foreach (LookupWithMetadata lookup in addedLookups)
					{
						finalLookups.Add(-1, lookup);
					}
					property.Value.SetValueToMultiSelectLookup(finalLookups);
					// Each merged multi-select value is appended after all values produced in the
					// earlier phases.
					propertyValues.Add(-1, property);
				}
			}
			return propertyValues;
		}

		/// <summary>
		/// Builds a lookup into the given value list. Unmanaged ids point to an external repository
		/// by name and object id, while managed ids use the numeric item id. The display value and
		/// GUID are left null, and the lookup's metadata is stamped as AI-set with the suggestion's
		/// reason.
		/// </summary>
		private LookupWithMetadata CreateLookupWithMetadataFromObjId(ObjID objId, int valueListId, MetadataSuggestion suggestion, string batchId)
		{
			var lookupWithMetadata = new LookupWithMetadata();
			lookupWithMetadata.ObjectType = valueListId;
			if (objId.IsUnmanaged())
			{
				lookupWithMetadata.ExternalRepositoryName = objId.ExternalRepositoryName;
				lookupWithMetadata.ExternalRepositoryObjectID = objId.ExternalRepositoryObjectID;
			}
			else
			{
				lookupWithMetadata.Item = objId.ID;
			}
			lookupWithMetadata.DisplayValue = null;
			lookupWithMetadata.ItemGUID = null;
			var typedValueMetadata = new TypedValueMetadata();
			typedValueMetadata.SetByType = MFPropertySetByType.MFPropertySetByTypeAI;
			typedValueMetadata.Reason = suggestion.Reason;
			if (!string.IsNullOrEmpty(batchId))
			{
				// A null or empty batch id leaves BatchId unset. A non-empty value that is not a
				// GUID makes Guid.Parse throw a FormatException, which propagates to the caller.
				typedValueMetadata.BatchId = Guid.Parse(batchId);
			}
			lookupWithMetadata.Metadata = typedValueMetadata;
			return lookupWithMetadata;
		}

		/// <summary>
		/// Replaces any metadata already on the value with fresh AI-set metadata for this
		/// suggestion, and returns the same instance so that callers can chain the call.
		/// </summary>
		private PropertyValueWithMetadata AddMetametadata(MetadataSuggestion suggestion, PropertyValueWithMetadata propertyValue, string batchId)
		{
			var metadata = new TypedValueMetadata();
			metadata.SetByType = MFPropertySetByType.MFPropertySetByTypeAI;
			metadata.Reason = suggestion.Reason;
			if (!string.IsNullOrEmpty(batchId))
			{
				metadata.BatchId = Guid.Parse(batchId);
			}
			propertyValue.Value.Metadata = metadata;
			return propertyValue;
		}

		/// <summary>
		/// Finds a value list item whose name equals the suggestion text. It returns null when the
		/// property is not based on a value list or when nothing matches.
		/// </summary>
		private PropertyValueWithMetadata ResolveValueListItemWithMetametadata(Vault vault, TextValueMetadataSuggestion suggestion, PropertyDef mappingProperty, string batchId)
		{
			if (!mappingProperty.BasedOnValueList)
			{
				return null;
			}
			SearchConditions conditions = new SearchConditions();

			var andCondition = new SearchCondition();
			andCondition.ConditionType = MFConditionType.MFConditionTypeEqual;
			// Builds an equality condition on the suggestion's display text, and the search is
			// limited to the property's value list.
			andCondition.Expression.SetPropertyValueExpression(2, MFParentChildBehavior.MFParentChildBehaviorNone, null);
			andCondition.TypedValue.SetValue(MFDataType.MFDatatypeText, suggestion.DisplayValue);
			conditions.Add(-1, andCondition);
			foreach (ValueListItem item in vault.ValueListItemOperations.SearchForValueListItemsEx2(mappingProperty.ValueList, conditions))
			{
				// The search results are checked again with a case-sensitive exact name match, and
				// the first such item wins.
				if (item.Name == suggestion.DisplayValue)
				{
					PropertyValueWithMetadata propertyValue = new PropertyValueWithMetadata();
					propertyValue.PropertyDef = mappingProperty.ID;
					// The value is stored as a single lookup to the item's id, and its metadata
					// comes from AddMetametadata.
					propertyValue.Value.SetValue(MFDataType.MFDatatypeLookup, item.ID);
					propertyValue = AddMetametadata(suggestion, propertyValue, batchId);
					return propertyValue;
				}
			}
			return null;
		}
	}
}
