using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using MFilesAPI;
using SolviVio.Configuration.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.BatchProcessor.Helpers
{
	/// <summary>
	/// Maps AI metadata suggestions onto plain property values: single values are written directly,
	/// text values are appended when multiple values are wanted, and multi-select lookups are
	/// collected and consolidated per property after the main loop.
	/// </summary>
	public class SuggestionMappingHelper
	{
		public Dictionary<int, PropertyDef> CachedPropertyDefs { get; set; }

		public Dictionary<int, int[]> CachedClassWorkflows { get; set; }

		public SuggestionMappingHelper() : this(new Dictionary<int, PropertyDef>(), new Dictionary<int, int[]>()) { }

		/// <summary>
		/// Null arguments fall back to empty dictionaries. The given dictionaries are kept by
		/// reference, so helpers built on the same dictionaries share one cache.
		/// </summary>
		public SuggestionMappingHelper(Dictionary<int, PropertyDef> cachedPropertyDefs, Dictionary<int, int[]> cachedClassWorkflows)
		{
			this.CachedPropertyDefs = cachedPropertyDefs ?? new Dictionary<int, PropertyDef>();
			this.CachedClassWorkflows = cachedClassWorkflows ?? new Dictionary<int, int[]>();
		}

		/// <summary>
		/// Reads the property definition from the cache, or from the vault (and caches it).
		/// </summary>
		protected bool GetPropertyDef(int propertyDefId, IApplicationContext applicationContext, ILoggingContext parentLoggingContext, out PropertyDef propertyDef)
		{
			if (this.CachedPropertyDefs.TryGetValue(propertyDefId, out propertyDef))
			{
				return true;
			}
			try
			{
				// A failed read is logged and not cached, so the next call for the same id asks
				// the vault again.
				propertyDef = applicationContext.PermanentVault.PropertyDefOperations.GetPropertyDef(propertyDefId);
				this.CachedPropertyDefs[propertyDefId] = propertyDef;
				return true;
			}
			catch (Exception ex)
			{
				parentLoggingContext?.Error($"Property definition {propertyDefId} could not be read: {ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// A suggestion is skipped if its property cannot be resolved or its type does not fit the
		/// property's data type. Mapping may add value list items to the vault.
		/// </summary>
		public PropertyValues MapPropertyValues(MetadataResult filteredMetadataResult, IApplicationContext applicationContext, ILoggingContext parentLoggingContext, ObjID objIdInQuestion = null)
		{
			PropertyValues propertyValues = new PropertyValuesClass();
			var multiSelectLookups = new List<(PropertyDef mappingProperty, Lookup lookup)>();
			foreach (MetadataSuggestion suggestion in filteredMetadataResult.Suggestions)
			{
				if (!SuggestionFilteringHelper.TryGetPropertyDefId(suggestion, out int propertyDefId)
					|| !GetPropertyDef(propertyDefId, applicationContext, parentLoggingContext, out PropertyDef mappingProperty))
				{
					parentLoggingContext?.Error($"Suggestion was not properly pre-processed.");
					continue;
				}
				if (!SuggestionFilteringHelper.TryGetDealWithMultipleValues(suggestion, out DealWithMultipleValuesType dealWithMultipleValues))
				{
					dealWithMultipleValues = DealWithMultipleValuesType.SetOnlyOneWithHighestConfidence;
				}
				var propertyValue = new PropertyValueClass();
				propertyValue.PropertyDef = propertyDefId;
				switch (suggestion)
				{
					case BooleanValueMetadataSuggestion b when mappingProperty.DataType == MFDataType.MFDatatypeBoolean:
						propertyValue.Value.SetValue(mappingProperty.DataType, b.BooleanValue);
						break;
					case DateValueMetadataSuggestion d when mappingProperty.DataType == MFDataType.MFDatatypeDate:
						// The DateTime constructor throws ArgumentOutOfRangeException for an
						// impossible date such as month 13; it is not caught here and ends the
						// whole mapping.
						propertyValue.Value.SetValue(mappingProperty.DataType, new DateTime((int)d.Year, (int)d.Month, (int)d.Day));
						break;
					case TimeValueMetadataSuggestion t when mappingProperty.DataType == MFDataType.MFDatatypeTime:
						// Time values sit on day one of year one, so 13:05:09 becomes 0001-01-01
						// 13:05:09.
						propertyValue.Value.SetValue(mappingProperty.DataType, default(DateTime).AddHours((double)t.Hour).AddMinutes((double)t.Minute).AddSeconds((double)t.Second));
						break;
					case DoubleValueMetadataSuggestion f when mappingProperty.DataType == MFDataType.MFDatatypeFloating:
						propertyValue.Value.SetValue(mappingProperty.DataType, f.DoubleValue);
						break;
					case IntValueMetadataSuggestion i when mappingProperty.DataType == MFDataType.MFDatatypeInteger:
						propertyValue.Value.SetValue(mappingProperty.DataType, i.IntegerValue);
						break;
					case VaultReferenceMetadataSuggestion r when mappingProperty.DataType == MFDataType.MFDatatypeLookup
						|| mappingProperty.DataType == MFDataType.MFDatatypeMultiSelectLookup:
						var reference = CreateLookupFromObjId(r.ObjId, mappingProperty.ValueList);
						if (mappingProperty.DataType == MFDataType.MFDatatypeMultiSelectLookup)
						{
							// Multi-select targets skip the single add below and are merged per
							// property after the loop.
							multiSelectLookups.Add((mappingProperty, reference));
							continue;
						}
						propertyValue.Value.SetValueToLookup(reference);
						break;
					case TextValueMetadataSuggestion text when mappingProperty.DataType == MFDataType.MFDatatypeLookup
						|| mappingProperty.DataType == MFDataType.MFDatatypeMultiSelectLookup:
						var item = ResolveValueListItem(applicationContext.PermanentVault, text, mappingProperty, parentLoggingContext);
						// Null means the property is not based on a value list, or a real object
						// type has no object of that name; the suggestion is dropped.
						if (item == null)
						{
							continue;
						}
						var lookup = CreateLookupFromObjId(item.ObjID, mappingProperty.ValueList);
						if (mappingProperty.DataType == MFDataType.MFDatatypeMultiSelectLookup)
						{
							multiSelectLookups.Add((mappingProperty, lookup));
							continue;
						}
						propertyValue.Value.SetValueToLookup(lookup);
						break;
					case TextValueMetadataSuggestion text when mappingProperty.DataType == MFDataType.MFDatatypeText
						|| mappingProperty.DataType == MFDataType.MFDatatypeMultiLineText:
						int existingIndex = propertyValues.IndexOf(propertyDefId);
						// Multi-line text always accumulates, whatever the setting.
						bool multipleWanted = mappingProperty.DataType == MFDataType.MFDatatypeMultiLineText
							|| dealWithMultipleValues == DealWithMultipleValuesType.SetAllValuesWhenApplicableWithDuplicates
							|| dealWithMultipleValues == DealWithMultipleValuesType.SetAllValuesWhenApplicableWithoutDuplicates;
						if (existingIndex != -1 && multipleWanted)
						{
							// Appends the value unless it is already one of the comma-separated values.
							var existing = propertyValues[existingIndex];
							var sugVal = text.DisplayValue.Trim();
							// The check trims but is case-sensitive, and the appended text is
							// untrimmed. With "Red, Blue", " Blue" is skipped while "blue" gives
							// "Red, Blue, blue". A suggestion containing a comma never matches and
							// is always appended.
							if (!existing.GetValueAsUnlocalizedText().Split(',').Select(x => x.Trim()).Contains(sugVal))
							{
								existing.Value.SetValue(mappingProperty.DataType, existing.GetValueAsUnlocalizedText() + ", " + text.DisplayValue);
							}
							continue;
						}
						propertyValue.Value.SetValue(mappingProperty.DataType, text.DisplayValue);
						break;
					default:
						parentLoggingContext?.Trace($"Suggestion of type {suggestion.GetType().Name} does not fit data type {mappingProperty.DataType}.");
						continue;
				}
				// Index -1 appends at the end.
				propertyValues.Add(-1, propertyValue);
			}
			// Multi-select lookups of one property become one value, each target once.
			foreach (var group in multiSelectLookups.GroupBy(x => x.mappingProperty.ID))
			{
				var lookups = new LookupsClass();
				foreach (var entry in group)
				{
					// A target counts as seen when both ids match. CreateLookupFromObjId sets only
					// one of the two, so the other compares as its unset value.
					if (!lookups.Any(l => l.Item == entry.lookup.Item && l.ExternalRepositoryObjectID == entry.lookup.ExternalRepositoryObjectID))
					{
						lookups.Add(-1, entry.lookup);
					}
				}
				var propertyValue = new PropertyValueClass();
				propertyValue.PropertyDef = group.Key;
				propertyValue.Value.SetValueToMultiSelectLookup(lookups);
				propertyValues.Add(-1, propertyValue);
			}
			return propertyValues;
		}

		/// <summary>
		/// Builds a lookup to an external repository object or to a vault item id.
		/// </summary>
		private Lookup CreateLookupFromObjId(ObjID objId, int valueListId)
		{
			var lookup = new LookupClass();
			lookup.ObjectType = valueListId;
			// Unmanaged objects are referred to by external repository name and object id instead
			// of an item id.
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
		/// The value list item named as the suggestion (case-insensitive). A missing item is created
		/// in a plain value list; for a real object type the suggestion is dropped with a warning.
		/// </summary>
		private ValueListItem ResolveValueListItem(Vault vault, TextValueMetadataSuggestion suggestion, PropertyDef mappingProperty, ILoggingContext parentLoggingContext)
		{
			if (!mappingProperty.BasedOnValueList)
			{
				return null;
			}
			// All items are listed on every call. The first name match wins, compared with
			// current-culture ToLower.
			foreach (ValueListItem item in vault.ValueListItemOperations.GetValueListItems(mappingProperty.ValueList))
			{
				if (item.Name.ToLower() == suggestion.DisplayValue.ToLower())
				{
					return item;
				}
			}
			var objType = vault.ValueListOperations.GetValueList(mappingProperty.ValueList);
			// Items are only created in plain value lists, never for a real object type.
			if (objType.RealObjectType)
			{
				parentLoggingContext?.Warn($"Cannot add suggested property as there is no existing \"{suggestion.DisplayValue}\" object for object type \"{objType.NameSingular}\" (ID: {mappingProperty.ValueList})");
				return null;
			}
			ValueListItem newItem = new ValueListItem();
			newItem.Name = suggestion.DisplayValue;
			// Writes to the vault while mapping, before the property values are used.
			return vault.ValueListItemOperations.AddValueListItem(mappingProperty.ValueList, newItem);
		}
	}
}
