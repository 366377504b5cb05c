/*
 * Holds the administrator-editable settings for automatic classification and narrows a batch of
 * metadata suggestions down to the ones for the configured target property. Assigning a different
 * TargetPropertyId whose value list is not the built-in classes list resets the class options, so
 * the subset and the Automatic/Manual choice only carry meaning for class-based targets.
 * FilterSuggestions first stamps each recognized suggestion's CustomData with a property
 * definition id, data type and ShowBest strategy, and groups them through
 * SuggestionFilteringHelper. It then keeps only the group for TargetPropertyId, applies Threshold,
 * and returns the lone survivor or the highest-confidence non-duplicate ones in a new
 * MetadataResult.
 */
using CyviRel.AIVaultAppFramework.Helpers;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using System.Runtime.Serialization;
using SolviVio.Configuration;
using MFilesAPI;
using SolviVio.Configuration.Logging;
using System.Collections.Generic;
using System;
using System.Linq;
using CyviRel.Extensibility.IntelligenceServices;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
	/// <summary>
	/// The DataMember names are the keys under which settings are stored, so the C# property names
	/// can change without affecting existing configuration but those names cannot.
	/// </summary>
	[Serializable]
	[DataContract]
	public class AutoClassificationScenarioConfiguration
	{

		/// <summary>
		/// The target property.
		/// </summary>
		private MFIdentifier targetPropertyId = new MFIdentifier();

		/// <summary>
		/// Subset of classes used when UseAllClasses is Manual; ShowWhen hides it in the editor
		/// unless that option is Manual and the target property matches one of the listed values.
		/// The TargetPropertyId setter empties this list when the target leaves the classes value
		/// list.
		/// </summary>
		[DataMember(Name = "documentClassesOfInterestForAutoClassification", IsRequired = false)]
		[MFValueListItem(
			ValueList = MFBuiltInValueList.MFBuiltInValueListClasses,
			Required = false,
			AllowEmpty = true
		)]
		[JsonConfEditor(
			Label = "Subset",
			ChildName = "Class",
			HelpText = @"Specify the document classes of interest from the ""Document class"" value list.",
			ShowWhen = ".parent._children{ .key == 'useAllClasses' && .value == 'Manual' }" +
				".parent._children{ .key == 'targetPropertyValueForAutoClassification' && .value == '100' || .value == '{CEBF9AC9-C60C-4240-9F50-723DBF3A5CA7}' }" // Value 100 has been replaced with {CEBF9AC9-C60C-4240-9F50-723DBF3A5CA7} (mf_AutoClassification_TargetProperty_DocumentClass).
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public List<MFIdentifier> DocumentClassesOfInterestForAutoClassification { get; set; } = new List<MFIdentifier>();

		/// <summary>
		/// Whether all classes or a subset of them are used.
		/// </summary>
		[DataMember(Name = "useAllClasses", IsRequired = false)]
		[JsonConfEditor(
			Label = "Classes",
			DefaultValue = ClassNameOptions.Automatic,
			HelpText = @"Use all the classes or specify a subset.",
			ShowWhen = ".parent._children{ .key == 'targetPropertyValueForAutoClassification' && .value == '100' || .value == '{CEBF9AC9-C60C-4240-9F50-723DBF3A5CA7}' }" // Value 100 has been replaced with {CEBF9AC9-C60C-4240-9F50-723DBF3A5CA7} (mf_AutoClassification_TargetProperty_DocumentClass).
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public ClassNameOptions UseAllClasses { get; set; }

		/// <summary>
		/// The target value list that defines the metadata card property to be set automatically.
		/// </summary>
		internal MFIdentifier TargetValueList { get; set; } = MFBuiltInValueList.MFBuiltInValueListClasses;

		/// <summary>
		/// Target property.
		/// </summary>
		[DataMember(Name = "targetPropertyValueForAutoClassification", IsRequired = false)]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true,
			Datatypes = new MFDataType[]
			{
				MFDataType.MFDatatypeLookup
			},
			ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument
		)]
		[JsonConfEditor(
			Label = "Target Property",
			IsRequired = true,
			HelpText = @"Specify the property to be set. This property must have a property definition set to the ""Classes"" value list."
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public MFIdentifier TargetPropertyId
		{
			get
			{
				return this.targetPropertyId;
			}

			set
			{
				// Nothing happens when the new value is not different under !=, so reassigning the
				// current identifier keeps an existing subset; after a reset, switching back to a
				// class-based target does not restore the old subset or option.
				if (value != this.targetPropertyId)
				{
					this.targetPropertyId = value;

					// If the target property does not use the classes value list, then we don't want to use any value list items.
					if (this.targetPropertyId.ValueList != (int)MFBuiltInValueList.MFBuiltInValueListClasses)
					{
						this.UseAllClasses = ClassNameOptions.Automatic;
						this.DocumentClassesOfInterestForAutoClassification.Clear();
					}
				}
			}
		}

		/// <summary>
		/// This is the default value that is used, if no value is automatically determined for the target property.
		/// </summary>
		[DataMember(Name = "defaultValueForAutoClassification", IsRequired = false)]
		[MFValueListItem(
			ValueList = MFBuiltInValueList.MFBuiltInValueListClasses,
			Required = false,
			AllowEmpty = true
		)]
		[JsonConfEditor(
			Label = "Default Value",
			IsRequired = false,
			HelpText = @"If no value is discovered, the default value that you specify here is used.",
			ShowWhen = ".parent._children{ .key == 'targetPropertyValueForAutoClassification' && .value == '100' || .value == '{CEBF9AC9-C60C-4240-9F50-723DBF3A5CA7}' }" // Value 100 has been replaced with {CEBF9AC9-C60C-4240-9F50-723DBF3A5CA7} (mf_AutoClassification_TargetProperty_DocumentClass).
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public MFIdentifier DefaultValue { get; set; } = new MFIdentifier();
		
		/// <summary>
		/// Confidence threshold.
		/// </summary>
		[DataMember(Name = "threshold", IsRequired = false, EmitDefaultValue = true)]
		[JsonConfEditor(
			Label = "Confidence Threshold",
			DefaultValue = ConfidenceThreshold.AcceptModerateOrHigherConfidence,
			HelpText = "Each extracted finding has a confidence rating. This setting specifies the minimum rating the finding must have to be automatically added as a value for the selected target property."
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public ConfidenceThreshold Threshold { get; set; } = ConfidenceThreshold.AcceptModerateOrHigherConfidence;

		/// <summary>
		/// Filter the suggestions to throw away 
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="metadataResult"></param>
		/// <param name="ovaps"></param>
		/// <param name="config"></param>
		/// <returns></returns>
		internal static MetadataResult FilterSuggestions(Vault vault, MetadataResult metadataResult, ObjectVersionAndProperties ovaps, AutoClassificationScenarioConfiguration config)
		{
			// Groups suggestions under an int key that is later compared with TargetPropertyId.ID;
			// suggestions matching neither branch below never enter it and so never reach the
			// result.
			Dictionary<int, List<MetadataSuggestion>> suggestionChoices = new Dictionary<int, List<MetadataSuggestion>>();

			foreach (MetadataSuggestion suggestion in metadataResult.Suggestions)
			{
				if (SuggestionFilteringHelper.TryGetPropertyDefId(suggestion, out int propertyDefIdRaw))
				{
					// Convert to real property def id.
					var propDef = MFIdentifierHelper.ResolvePropertyDef(propertyDefIdRaw, vault);

					// Property as custom data.
					if (suggestion.CustomData == null)
						suggestion.CustomData = new Dictionary<string, string>();
					// Stores the resolved propDef.ID rather than propertyDefIdRaw, whereas the
					// predicted-class branch below stores its parsed id unchanged.
					suggestion.CustomData["PropertyDefId"] = propDef.ID.ToString();
					suggestion.CustomData["PropertyDefType"] = ((int)propDef.DataType).ToString();
					// ShowBest overwrites whatever strategy a suggestion already carried, in both
					// branches.
					suggestion.CustomData["MultipleSuggestionsStrategy"] = ((int)MultipleSuggestionsStrategy.ShowBest).ToString();
					// The helper hands back the dictionary to continue with, so it is reassigned
					// on every suggestion.
					suggestionChoices = SuggestionFilteringHelper.AddCustomDataType(propDef, suggestion, suggestionChoices);
				}

				else if (!string.IsNullOrEmpty(suggestion.Type) && suggestion.Type.StartsWith(AutoClassificationExeConfigGenerator.DefaultPredictedClass))
				{
					// The text after the DefaultPredictedClass prefix is read as a property
					// definition id, e.g. the prefix followed by "25" gives 25; text that does not
					// parse leaves classPropertyDefId at 0, and resolution still runs with 0.
					int.TryParse(suggestion.Type.Substring(AutoClassificationExeConfigGenerator.DefaultPredictedClass.Length), out int classPropertyDefId);
					var propDef = MFIdentifierHelper.ResolvePropertyDef(classPropertyDefId, vault);
					if (suggestion.CustomData == null)
						suggestion.CustomData = new Dictionary<string, string>();
					suggestion.CustomData["PropertyDefId"] = classPropertyDefId.ToString();
					suggestion.CustomData["PropertyDefType"] = ((int)propDef.DataType).ToString();
					suggestion.CustomData["MultipleSuggestionsStrategy"] = ((int)MultipleSuggestionsStrategy.ShowBest).ToString();
					suggestionChoices = SuggestionFilteringHelper.AddCustomDataType(propDef, suggestion, suggestionChoices);
				}
			}

			MetadataSuggestionCollection chosenSuggestions = new MetadataSuggestionCollection();
			// Only the group whose key equals TargetPropertyId.ID is processed; all other groups
			// are discarded, so a target with no matching group yields an empty result.
			foreach (var key in suggestionChoices.Keys)
			{
				if (key == config.TargetPropertyId.ID)
				{
					List<MetadataSuggestion> opts = suggestionChoices[key];

					// Filter based on threshold
					MetadataResult singleSuggestionResult = new MetadataResult();
					// Copies the group into a temporary MetadataResult because
					// FilterByConfidenceThreshold takes and returns a whole result.
					foreach (MetadataSuggestion item in opts)
						singleSuggestionResult.Suggestions.Add(item);

					// opts now holds only suggestions that pass Threshold, while
					// suggestionChoices[key] still holds the unfiltered group that the best-pick
					// below is measured against.
					opts = SuggestionFilteringHelper.FilterByConfidenceThreshold(vault, singleSuggestionResult, ovaps, config.Threshold).Suggestions.Cast<MetadataSuggestion>().ToList();

					// If confidence could be evaluated, we continue with that result.
					if (opts.Count == 1)
					{
						// A single survivor is taken as is, and its CustomData is made non-null
						// before it is returned.
						MetadataSuggestion s = opts[0];
						if (s.CustomData == null)
							s.CustomData = new Dictionary<string, string>();
						chosenSuggestions.Add(s);
					}
					else
					{
						foreach (MetadataSuggestion suggestion in opts)
						{
							SuggestionFilteringHelper.TryGetPropertyDefId(suggestion, out int suggestionKey);
							SuggestionFilteringHelper.TryGetPropertyDefType(suggestion, out MFilesAPI.MFDataType suggestionDataType);
							SuggestionFilteringHelper.TryGetMultipleSuggestionsStrategy(suggestion, out var multipleSuggestionsStrategy);

							// The best is taken over the unfiltered group, and because > is strict
							// a tie goes to the later element. Example: a high and a low
							// suggestion both pass, so only the high one is added; if only the low
							// one passes, the branch above adds it; if several pass but the best
							// was filtered out, or none pass, the group adds nothing. ValueEquals
							// keeps duplicates out.
							if (suggestionChoices[key].Aggregate((x1, x2) => x1.Confidence > x2.Confidence ? x1 : x2) == suggestion &&
								!chosenSuggestions.Any(x => x.ValueEquals(suggestion)))
							{
								chosenSuggestions.Add(suggestion);
							}
						}
					}
				}
			}
			// Returns a new result; the input collection is left as it was, though CustomData on
			// its suggestions was written above.
			return new MetadataResult(chosenSuggestions);
		}
	}
}
