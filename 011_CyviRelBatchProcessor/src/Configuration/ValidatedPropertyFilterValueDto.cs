/*
 * Validates a set of property-and-value filter selections against a vault and, only when no
 * finding comes back, rebuilds lookup tables keyed by data type and by resolved property
 * definition ID. Validation runs three checks in a fixed order: duplicate data types across
 * selections, duplicate property/value pairs within a selection, and agreement between a lookup's
 * target value list and its property definition. Each check runs only if the one before it
 * returned null. Population clears every dictionary and then walks each selection. It records
 * which data types are present, the text matching flags and a value set per property, storing
 * lookup values as value list item GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MFilesAPI;

using CyviRel.AIVaultAppFramework.Configuration;
using CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos;

using SolviVio.Configuration.Logging;
using SolviVio.Configuration;

using ValidationFinding = SolviVio.Configuration.ValidationFinding;

using CyviRel.AIVaultAppFramework.Helpers;

namespace CyviRel.BatchProcessor.Configuration
{
	/// <summary>
	/// The public dictionaries reflect the last successful ValidateAndPopulateValues call; a call
	/// that returns a finding leaves them as they were.
	/// </summary>
	public class ValidatedPropertyFilterValueDto
	{
		/// <summary>
		/// A key appears for every initialized data type seen in a selection; its value turns true
		/// only once a property of that type gets an entry in ValuesByPropDefID. For example, a
		/// Text selection with an empty text list leaves Text mapped to false.
		/// </summary>
		public Dictionary<MFDataType, bool> CurrentDataTypes { get; private set; } = new Dictionary<MFDataType, bool>();
		/// <summary>
		/// This and the next two dictionaries only get entries for Text and MultiLineText
		/// selections.
		/// </summary>
		public Dictionary<MFDataType, bool> UseRegexByDataType { get; private set; } = new Dictionary<MFDataType, bool>();
		public Dictionary<MFDataType, bool> IgnoreCaseByDataType { get; private set; } = new Dictionary<MFDataType, bool>();
		public Dictionary<MFDataType, bool> CheckContentsByDataType { get; private set; } = new Dictionary<MFDataType, bool>();
		/// <summary>
		/// Holds raw values for scalar types and ItemGUIDs for lookups; default values are skipped,
		/// so a property's set can exist and still be empty.
		/// </summary>
		public Dictionary<int, HashSet<Object>> ValuesByPropDefID { get; private set; } = new Dictionary<int, HashSet<Object>>();
		/// <summary>
		/// One shared instance, returned whenever a NullReferenceException during validation is
		/// read as a missing setting.
		/// </summary>
		private readonly ValidationFinding EmptyPropertyFinding = new ValidationFinding(ValidationFindingType.Error, "Property Definition Filter", "Please make sure that all the required setting values in the \"Include Objects by Property\" configuration are correctly specified.");
		/// <summary>
		/// The "%s" marker is filled with string.Replace, not a format call.
		/// </summary>
		private readonly string ValueListMismatchErrorMsg = "The list in the \"%s\" setting must match the property specified in the Property setting.";
		/// <summary>
		/// Returns null on success; FillValues runs only then, so invalid input never clears
		/// earlier results, while exceptions thrown during FillValues are not caught here.
		/// </summary>
		public ValidationFinding ValidateAndPopulateValues(Vault vault, HashSet<PropertyAndValueSelection> acceptedPropertyIdentifiersWithValues)
		{
			ValidationFinding validationFinding = ValidatePropertyDefinitionFilterInputs(vault, acceptedPropertyIdentifiersWithValues);
			if (validationFinding is null)
				FillValues(vault, acceptedPropertyIdentifiersWithValues);
			return validationFinding;
		}
		/// <summary>
		/// The first time a resolved ID is seen, this creates its set and marks the data type true,
		/// even if no value is added afterwards. Non-lookup values equal to default(T) (null for
		/// reference types, zero or false for value types) are not stored.
		/// </summary>
		private void FillValuesByPropId<T>(IPropertyAndValueDto<T> propertyAndValue, ConfigurableMFDataType dataType, Vault vault)
		{
			int propDefId = MFIdentifierHelper.ResolvePropertyDefId(propertyAndValue.PropertyIdentifier, vault);
			if (!ValuesByPropDefID.ContainsKey(propDefId))
			{
				ValuesByPropDefID.Add(propDefId, new HashSet<Object>());
				// The cast maps by numeric value, so ConfigurableMFDataType members must share
				// values with MFDataType for these keys to match those added in FillValues.
				CurrentDataTypes[(MFDataType)dataType] = true;
			}
			// For lookup types the DTO must implement ILookupBasedPropertyAndValue, otherwise the
			// cast throws InvalidCastException.
			if (dataType == ConfigurableMFDataType.Lookup || dataType == ConfigurableMFDataType.MultiSelectLookup)
				ProcessValueListItem(propDefId, (ILookupBasedPropertyAndValue)propertyAndValue, vault);
			else if (!EqualityComparer<T>.Default.Equals(propertyAndValue.Value, default))
				ValuesByPropDefID[propDefId].Add(propertyAndValue.Value);
		}

		private void ProcessValueListItem(int pDefId, ILookupBasedPropertyAndValue mfPropertyAndValue, Vault vault)
		{
			// Both the value and its target value list must be present and non-empty; otherwise
			// nothing is added and the property's set stays empty.
			if (mfPropertyAndValue.Value != null && !mfPropertyAndValue.Value.IsEmpty && mfPropertyAndValue.TargetValueList != null && !mfPropertyAndValue.TargetValueList.IsEmpty)
			{
				int valueListId = MFIdentifierHelper.ResolveValueListId(mfPropertyAndValue.TargetValueList, vault);
				ValueListItem valueListItem = MFIdentifierHelper.ResolveValueListItem(valueListId, mfPropertyAndValue.Value, vault);
				// The set receives the resolved item's GUID, not the configured identifier.
				ValuesByPropDefID[pDefId].Add(valueListItem.ItemGUID);
			}
		}

		private void FillValues(Vault vault, HashSet<PropertyAndValueSelection> propertyAndValueSelections)
		{
			// Clearing first stops values from piling up across calls and keeps the Add calls
			// below from meeting keys left by an earlier run.
			ClearAll();
			foreach (PropertyAndValueSelection selection in propertyAndValueSelections)
			{
				// Uninitialized selections are not recorded, and the switch has no case for them,
				// so they contribute nothing.
				if ((MFDataType)selection.PropertyDatatype != MFDataType.MFDatatypeUninitialized && !CurrentDataTypes.ContainsKey((MFDataType)selection.PropertyDatatype))
					CurrentDataTypes.Add((MFDataType)selection.PropertyDatatype, false);

				if (selection.PropertyDatatype == ConfigurableMFDataType.Text || selection.PropertyDatatype == ConfigurableMFDataType.MultiLineText)
				{
					// Add would throw ArgumentException on a second selection of the same type;
					// AcceptedPropertyDataTypesDuplicateCheck has already rejected that input.
					UseRegexByDataType.Add((MFDataType)selection.PropertyDatatype, selection.UseRegex);
					IgnoreCaseByDataType.Add((MFDataType)selection.PropertyDatatype, selection.IgnoreCase);
					CheckContentsByDataType.Add((MFDataType)selection.PropertyDatatype, selection.CheckContents);
				}

				// Data types without a case add no values but can still sit in CurrentDataTypes as
				// false.
				switch ((MFDataType)selection.PropertyDatatype)
				{
					case MFDataType.MFDatatypeText:
						foreach (PropertyAndValueText mfPropertyAndValue in selection.TextPropertyAndValueSelections)
							FillValuesByPropId(mfPropertyAndValue, selection.PropertyDatatype, vault);
						break;

					case MFDataType.MFDatatypeMultiLineText:
						foreach (PropertyAndValueMultiLineText mfPropertyAndValue in selection.MultiLineTextPropertyAndValueSelections)
							FillValuesByPropId(mfPropertyAndValue, selection.PropertyDatatype, vault);
						break;

					case MFDataType.MFDatatypeInteger:
						foreach (PropertyAndValueInteger mfPropertyAndValue in selection.IntPropertyAndValueSelections)
							FillValuesByPropId(mfPropertyAndValue, selection.PropertyDatatype, vault);
						break;

					case MFDataType.MFDatatypeBoolean:
						foreach (PropertyAndValueBoolean mfPropertyAndValue in selection.BooleanPropertyAndValueSelections)
							FillValuesByPropId(mfPropertyAndValue, selection.PropertyDatatype, vault);
						break;

					case MFDataType.MFDatatypeFloating:
						foreach (PropertyAndValueFloat mfPropertyAndValue in selection.FloatPropertyAndValueSelections)
							FillValuesByPropId(mfPropertyAndValue, selection.PropertyDatatype, vault);
						break;

					case MFDataType.MFDatatypeDate:
						foreach (PropertyAndValueDate mfPropertyAndValue in selection.DatePropertyAndValueSelections)
							FillValuesByPropId(mfPropertyAndValue, selection.PropertyDatatype, vault);
						break;

					case MFDataType.MFDatatypeTime:
						foreach (PropertyAndValueTime mfPropertyAndValue in selection.TimePropertyAndValueSelections)
							FillValuesByPropId(mfPropertyAndValue, selection.PropertyDatatype, vault);
						break;

					case MFDataType.MFDatatypeTimestamp:
						foreach (PropertyAndValueTimestamp mfPropertyAndValue in selection.TimestampPropertyAndValueSelections)
							FillValuesByPropId(mfPropertyAndValue, selection.PropertyDatatype, vault);
						break;

					case MFDataType.MFDatatypeLookup:
						foreach (PropertyAndValueLookup lookup in selection.LookupPropertyAndValueSelections)
							FillValuesByPropId(lookup, selection.PropertyDatatype, vault);
						break;

					case MFDataType.MFDatatypeMultiSelectLookup:
						foreach (PropertyAndValueMultiSelectLookup mfPropertyAndValue in selection.MultiSelectLookupPropertyAndValueSelections)
							FillValuesByPropId(mfPropertyAndValue, selection.PropertyDatatype, vault);
						break;
				}
			}
		}

		private void ClearAll()
		{
			CurrentDataTypes.Clear();
			UseRegexByDataType.Clear();
			IgnoreCaseByDataType.Clear();
			CheckContentsByDataType.Clear();
			ValuesByPropDefID.Clear();
		}

		/// <summary>
		/// Any other exception, such as a failed identifier resolution, is turned into a finding
		/// carrying the exception message, so validation reports rather than throws.
		/// </summary>
		private ValidationFinding ValidatePropertyDefinitionFilterInputs(Vault vault, HashSet<PropertyAndValueSelection> acceptedPropertyIdentifiersWithValues)
		{
			ValidationFinding validationIssue;
			try
			{
				validationIssue = AcceptedPropertyDataTypesDuplicateCheck(acceptedPropertyIdentifiersWithValues);
				if (validationIssue is null)
					validationIssue = ValidateAcceptedPropertyIdentifierDuplicateValuesCheck(vault, acceptedPropertyIdentifiersWithValues);
				if (validationIssue is null)
					validationIssue = ValidateLookupFields(vault, acceptedPropertyIdentifiersWithValues);
			}
			catch (NullReferenceException)
			{
				validationIssue = EmptyPropertyFinding;
			}
			catch (Exception exception)
			{
				validationIssue = new ValidationFinding(ValidationFindingType.Error, "Property Definition Filter", exception.Message);
			}
			return validationIssue;
		}

		/// <summary>
		/// Groups all selections by data type and fails if any type occurs more than once; two Text
		/// selections form a group of two and yield the finding.
		/// </summary>
		private ValidationFinding AcceptedPropertyDataTypesDuplicateCheck(HashSet<PropertyAndValueSelection> acceptedPropertyIdentifiersWithValues)
		{
			ValidationFinding validationIssue = null;
			if (acceptedPropertyIdentifiersWithValues.Select(p => p.PropertyDatatype)
				.GroupBy(dt => dt)
				.Where(dt => dt.Count() > 1)
				.Select(group => group.Key)
				.Any())
			{
				validationIssue = new ValidationFinding(ValidationFindingType.Error, "Property Definition Data Type", "Please make sure that a single property filter does not contain duplicate Data Type values.");
			}
			return validationIssue;
		}

		/// <summary>
		/// Within each selection, entries are grouped by an anonymous (resolved ID, value) key,
		/// which compares by member equality. Groups of two or more contribute their values. For
		/// example, two text entries for property 1050 both set to "Draft" form one group of two,
		/// so the finding is raised. The same value under different property IDs is not a
		/// duplicate.
		/// </summary>
		private ValidationFinding ValidateAcceptedPropertyIdentifierDuplicateValuesCheck(Vault vault, HashSet<PropertyAndValueSelection> acceptedPropertyIdentifiersWithValues)
		{
			ValidationFinding validationIssue = null;
			try
			{
				// The ID is taken directly when available and resolved through the vault
				// otherwise. These queries are deferred, so resolution, and any exception it
				// throws, happens when the union below is counted, still inside this try.
				IEnumerable<string> textDuplicates = acceptedPropertyIdentifiersWithValues.SelectMany(p => p.TextPropertyAndValueSelections
				.GroupBy(textPav => new
				{
					Id = textPav.PropertyIdentifier.IsIDAvailable
					? textPav.PropertyIdentifier.ID
					: MFIdentifierHelper.ResolvePropertyDef(textPav.PropertyIdentifier, vault).ID,
					Value = textPav.Value
				})
				.Where(pavGroups => pavGroups.Count() > 1)
				.SelectMany(pavGroups => pavGroups.Select(pav => pav.Value)));
				// Integer and the later types turn values into strings only after grouping, so
				// grouping uses the typed values.
				IEnumerable<string> integerDuplicates = acceptedPropertyIdentifiersWithValues.SelectMany(p => p.IntPropertyAndValueSelections
				.GroupBy(longPav => new
				{
					Id = longPav.PropertyIdentifier.IsIDAvailable
					? longPav.PropertyIdentifier.ID
					: MFIdentifierHelper.ResolvePropertyDef(longPav.PropertyIdentifier, vault).ID,
					Value = longPav.Value
				})
				.Where(pavGroups => pavGroups.Count() > 1)
				.SelectMany(pavGroups => pavGroups.Select(pav => pav.Value.ToString())));
				IEnumerable<string> floatDuplicates = acceptedPropertyIdentifiersWithValues.SelectMany(p => p.FloatPropertyAndValueSelections
				.GroupBy(floatPav => new
				{
					Id = floatPav.PropertyIdentifier.IsIDAvailable
					? floatPav.PropertyIdentifier.ID
					: MFIdentifierHelper.ResolvePropertyDef(floatPav.PropertyIdentifier, vault).ID,
					Value = floatPav.Value
				})
				.Where(pavGroups => pavGroups.Count() > 1)
				.SelectMany(pavGroups => pavGroups.Select(pav => pav.Value.ToString())));

				IEnumerable<string> booleanDuplicates = acceptedPropertyIdentifiersWithValues.SelectMany(p => p.BooleanPropertyAndValueSelections
				.GroupBy(boolPav => new
				{
					Id = boolPav.PropertyIdentifier.IsIDAvailable
					? boolPav.PropertyIdentifier.ID
					: MFIdentifierHelper.ResolvePropertyDef(boolPav.PropertyIdentifier, vault).ID,
					Value = boolPav.Value
				})
				.Where(pavGroups => pavGroups.Count() > 1)
				.SelectMany(pavGroups => pavGroups.Select(pav => pav.Value.ToString())));
				IEnumerable<string> dateDuplicates = acceptedPropertyIdentifiersWithValues.SelectMany(p => p.DatePropertyAndValueSelections
				.GroupBy(datePav => new
				{
					Id = datePav.PropertyIdentifier.IsIDAvailable
					? datePav.PropertyIdentifier.ID
					: MFIdentifierHelper.ResolvePropertyDef(datePav.PropertyIdentifier, vault).ID,
					Value = datePav.Value
				})
				.Where(pavGroups => pavGroups.Count() > 1)
				.SelectMany(pavGroups => pavGroups.Select(pav => pav.Value.ToString())));
				IEnumerable<string> timeDuplicates = acceptedPropertyIdentifiersWithValues.SelectMany(p => p.TimePropertyAndValueSelections
				.GroupBy(timePav => new
				{
					Id = timePav.PropertyIdentifier.IsIDAvailable
					? timePav.PropertyIdentifier.ID
					: MFIdentifierHelper.ResolvePropertyDef(timePav.PropertyIdentifier, vault).ID,
					Value = timePav.Value
				})
				.Where(pavGroups => pavGroups.Count() > 1)
				.SelectMany(pavGroups => pavGroups.Select(pav => pav.Value.ToString())));
				IEnumerable<string> timestampDuplicates = acceptedPropertyIdentifiersWithValues.SelectMany(p => p.TimestampPropertyAndValueSelections
				.GroupBy(stampPav => new
				{
					Id = stampPav.PropertyIdentifier.IsIDAvailable
					? stampPav.PropertyIdentifier.ID
					: MFIdentifierHelper.ResolvePropertyDef(stampPav.PropertyIdentifier, vault).ID,
					Value = stampPav.Value
				})
				.Where(pavGroups => pavGroups.Count() > 1)
				.SelectMany(pavGroups => pavGroups.Select(pav => pav.Value.ToString())));
				// Lookup entries are grouped by whatever equality their Value type defines.
				IEnumerable<string> lookupDuplicates = acceptedPropertyIdentifiersWithValues.SelectMany(p => p.LookupPropertyAndValueSelections
				.GroupBy(lookupPav => new
				{
					Id = lookupPav.PropertyIdentifier.IsIDAvailable
					? lookupPav.PropertyIdentifier.ID
					: MFIdentifierHelper.ResolvePropertyDef(lookupPav.PropertyIdentifier, vault).ID,
					Value = lookupPav.Value
				})
				.Where(pavGroups => pavGroups.Count() > 1)
				.SelectMany(pavGroups => pavGroups.Select(pav => pav.Value.ToString())));
				IEnumerable<string> multiSelectLookupDuplicates = acceptedPropertyIdentifiersWithValues.SelectMany(p => p.MultiSelectLookupPropertyAndValueSelections
				.GroupBy(msluPav => new
				{
					Id = msluPav.PropertyIdentifier.IsIDAvailable
					? msluPav.PropertyIdentifier.ID
					: MFIdentifierHelper.ResolvePropertyDef(msluPav.PropertyIdentifier, vault).ID,
					Value = msluPav.Value
				})
				.Where(pavGroups => pavGroups.Count() > 1)
				.SelectMany(pavGroups => pavGroups.Select(pav => pav.Value.ToString())));
				// Only emptiness matters here; Count() forces every deferred query above to run,
				// and the union's distinct strings are never reported.
				if (new HashSet<string>()
					.Union(textDuplicates)
					.Union(integerDuplicates)
					.Union(floatDuplicates)
					.Union(booleanDuplicates)
					.Union(dateDuplicates)
					.Union(timeDuplicates)
					.Union(timestampDuplicates)
					.Union(lookupDuplicates)
					.Union(multiSelectLookupDuplicates).Count() > 0)
				{
					validationIssue = new ValidationFinding(ValidationFindingType.Error, "Filtered Property Value", "There are duplicate values in Property Details. Please review and correct the configuration to save your changes.");
				}
			}
			catch (NullReferenceException)
			{
				// A null anywhere in the deferred queries, such as a missing selection list, maps
				// to the shared missing-setting finding.
				validationIssue = EmptyPropertyFinding;
			}
			return validationIssue;
		}

		/// <summary>
		/// For each lookup or multi-select lookup entry with a non-empty target value list,
		/// compares the resolved value list ID with the property definition's ValueList. It returns
		/// the first mismatch; entries with an empty target list are not checked.
		/// </summary>
		private ValidationFinding ValidateLookupFields(Vault vault, HashSet<PropertyAndValueSelection> acceptedPropertyIdentifiersWithValues)
		{
			ValidationFinding validationIssue = null;
			try
			{
				// This guard only short-circuits the case with no lookup selections; each loop
				// filters by its own type.
				if (acceptedPropertyIdentifiersWithValues.Any(x => x.PropertyDatatype == ConfigurableMFDataType.Lookup) ||
					acceptedPropertyIdentifiersWithValues.Any(x => x.PropertyDatatype == ConfigurableMFDataType.MultiSelectLookup))
				{
					foreach (PropertyAndValueLookup lookupPav in acceptedPropertyIdentifiersWithValues
						.Where(x => x.PropertyDatatype == ConfigurableMFDataType.Lookup)
						.SelectMany(x => x.LookupPropertyAndValueSelections))
					{
						// Entries with no target value list pass here; FillValuesByPropId later
						// stores nothing for them.
						if (!lookupPav.TargetValueList.Empty)
						{
							PropertyDef propertyDefinition = MFIdentifierHelper.ResolvePropertyDef(lookupPav.PropertyIdentifier, vault);
							int valueListForTypedValueTargetListItem = MFIdentifierHelper.ResolveValueListId(lookupPav.TargetValueList, vault);
							// A mismatch means the configured list is not the one the property
							// draws its values from.
							if (propertyDefinition.ValueList != valueListForTypedValueTargetListItem)
								return new ValidationFinding(ValidationFindingType.Error, "Target Value List", ValueListMismatchErrorMsg.Replace("%s", "Value List"));
						}
					}
					foreach (PropertyAndValueMultiSelectLookup multiSelectLookupPav in acceptedPropertyIdentifiersWithValues
						.Where(x => x.PropertyDatatype == ConfigurableMFDataType.MultiSelectLookup)
						.SelectMany(x => x.MultiSelectLookupPropertyAndValueSelections))
					{
						if (!multiSelectLookupPav.TargetValueList.Empty)
						{
							PropertyDef propertyDefinition = MFIdentifierHelper.ResolvePropertyDef(multiSelectLookupPav.PropertyIdentifier, vault);
							int valueListForTypedValueTargetListItem = MFIdentifierHelper.ResolveValueListId(multiSelectLookupPav.TargetValueList, vault);
							if (propertyDefinition.ValueList != valueListForTypedValueTargetListItem)
								return new ValidationFinding(ValidationFindingType.Error, "Target Value List", ValueListMismatchErrorMsg.Replace("%s", "Value List (Multi-Select)"));
						}
					}
				}
			}
			catch (NullReferenceException)
			{
				// Catches a null target value list or property identifier on an entry and reports
				// it as a missing setting.
				validationIssue = EmptyPropertyFinding;
			}
			return validationIssue;
		}
	}
}
