/*
 * Turns a simplified categorization-by-phrases scenario configuration into an executable custom
 * batch configuration. ValidateConfiguration checks the target property and then runs
 * CreateExecutableConfiguration only for the exceptions it may throw.
 * CreateExecutableConfiguration adds one conditional item for each enabled category. Each item's
 * boolean expression joins an optional language check with the category's phrase-rule expressions,
 * and its action suggests that category's value list item under the term "Category". A single
 * SetMetadata batch action then writes the "Category" suggestions to the target property. All
 * enabled categories must resolve to the same target value list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.BatchProcessor.Scenarios;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;

using MFilesAPI;

using CyviRel.AIVaultAppFramework.Helpers;

using CyviRel.Extensibility.Applications;

using VariableValue = CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.VariableValue;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
	/// <summary>
	/// Generates custom BP configs for categorization scenarios.
	/// </summary>
	public static class CategorizationByPhrasesExeConfigGenerator
	{
		/// <summary>
		/// Validates the BP scenario config.
		/// </summary>
		/// <param name="configuration">The BP scenario configuration.</param>
		/// <param name="applicationContext">Application context instance.</param>
		/// <param name="logger">If not null, this is used for logging.</param>
		public static void ValidateConfiguration(CategorizationByPhrasesScenarioConfiguration configuration, IApplicationContext applicationContext, ILogger logger = null)
		{
			// An empty target property is rejected before any vault lookup is made.
			if (configuration.TargetPropertyId.IsEmpty)
			{
				throw new ApplicationException("The target property must be specified.");
			}

			// Only lookup types are accepted, because the generated actions suggest value list
			// items for this property.
			var dataType = MFIdentifierHelper.ResolvePropertyDefDataType(configuration.TargetPropertyId, applicationContext.PermanentVault);
			if (dataType != MFDataType.MFDatatypeLookup && dataType != MFDataType.MFDatatypeMultiSelectLookup)
			{
				throw new ApplicationException("Target property must be a Lookup or Multi-Select Lookup.");
			}

			// Validate the rest of the config by generating the executable config, which is the most reliable validity check.
			CreateExecutableConfiguration(configuration, applicationContext.PermanentVault, logger);
		}

		/// <summary>
		/// Creates a full BP config we can execute based on the simplified configuration we get.
		/// </summary>
		/// <param name="configuration">The BP scenario configuration.</param>
		/// <param name="vault">The vault.</param>
		/// <param name="logger">Logger.</param>
		/// <returns>Custom BP configuration.</returns>
		public static CustomConfiguration CreateExecutableConfiguration(CategorizationByPhrasesScenarioConfiguration configuration, Vault vault, ILogger logger)
		{
			var bpConfiguration = new CustomConfiguration
			{
				ParametrizedAnalysisItem = new ParametrizedAnalysisItem
				{
					AnalysisItem = new AnalysisItem
					{
						Variables = new List<Variable>(),
						OnSuchItems = new List<OnSuchItems>(),
					},
				},
			};

			// Holds the value list resolved for the first enabled category, and later categories
			// are checked against it.
			MFIdentifier targetValueList = null;


			foreach (var category in configuration.Categories)
			{

				// Disabled categories add no variables, conditions or actions; if none are
				// enabled, OnSuchItems stays empty but the batch action is still added.
				if (category.Enabled)
				{
					// Resolve target value list and make sure it's the same across all rules.
					logger?.Trace($"Target Value List: {category.TargetValueList}");
					var resolvedTargetValueListId = MFIdentifierHelper.ResolveValueListId(category.TargetValueList, vault);
					logger?.Trace($"Resolved value list id: {resolvedTargetValueListId}");
					if (targetValueList == null)
					{
						targetValueList = resolvedTargetValueListId;
					}
					else if (targetValueList.ID != resolvedTargetValueListId)
					{
						// A single mismatch aborts generation of the whole configuration, and
						// ValidateConfiguration passes this exception on.
						throw new BatchProcessorException("Error: Mismatching Target Value Lists in Categories (all Target Value Lists must be the same, only the Category Values may differ).");
					}

					// The set drops repeated expressions within one category. For example,
					// language "en" with rules giving A, A and B yields `Lang("en")&&A&&B`.
					var expressionStrings = new HashSet<string>();
					if (!String.IsNullOrWhiteSpace(category.DocumentLanguage))
					{
						expressionStrings.Add($"Lang(\"{category.DocumentLanguage}\")");
					}

					foreach (var rule in category.PhraseRules)
					{
						var expression = ExeConfigGeneratorHelper.CreateCustomBooleanExpression(rule, out var subVariable);
						// Empty results and a bare negation with no operand are left out of the
						// condition, but the rule's sub-variable is still registered below.
						if (!String.IsNullOrWhiteSpace(expression) && expression != "!")
						{
							expressionStrings.Add(expression);
						}

						// Sub-variables are shared across all categories and deduplicated by name,
						// so the first variable with a given name is kept.
						if (!bpConfiguration.ParametrizedAnalysisItem.AnalysisItem.Variables.Exists(x => x.VariableName == subVariable.VariableName))
						{
							bpConfiguration.ParametrizedAnalysisItem.AnalysisItem.Variables.Add(subVariable);
						}
					}


					var booleanExpression = String.Join("&&", expressionStrings);
					var thenItems = new OnSuchItems
					{
						BooleanExpression = booleanExpression,
						ThenItem = new AnalysisItem
						{
							Actions = new List<global::CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.Action>()
						}
					};

					// The item is looked up in the first category's value list, which the check
					// above has confirmed is the same for every enabled category.
					var resolvedCategoryValueListItemId = MFIdentifierHelper.ResolveValueListItem(targetValueList, category.ValueListItem, vault).ID;
					logger?.Trace($"Resolved value list item id: {resolvedCategoryValueListItemId}");

					var assignVariableCategory = new global::CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.Action
					{
						Type = ActionItemType.SuggestMetadata,
						MetadataValue = new VariableValue
						{
							Type = MfVariableOrDataType.StaticValueListValues,
							ValueList = new ValueListSelection
							{
								ValueList = targetValueList,
								ValueListItems = new List<MFIdentifier> { resolvedCategoryValueListItemId },
							},
						},
						MetadataValueConfidence = AssertedConfidence.HighConfidence,
						MetadataTerm = "Category",
					};
					thenItems.ThenItem.Actions.Add(assignVariableCategory);

					bpConfiguration.ParametrizedAnalysisItem.AnalysisItem.OnSuchItems.Add(thenItems);
				}
			}

			bpConfiguration.Actions = new List<global::CyviRel.BatchProcessor.ObjectAnalyzer.BatchAction>();

			var batchAction = new global::CyviRel.BatchProcessor.ObjectAnalyzer.BatchAction();
			bpConfiguration.Actions.Add(batchAction);

			batchAction.Type = BatchActionType.SetMetadata;
			// When several categories match one object, all of their suggested items are set,
			// without duplicates.
			batchAction.DealWithMultipleValues = DealWithMultipleValuesType.SetAllValuesWhenApplicableWithoutDuplicates;
			batchAction.PropertyValueMappings = new List<Mapping>();
			batchAction.Precondition = "Category";

			var propertyMapping = new Mapping
			{
				MfProperty = MFIdentifierHelper.ResolvePropertyDefId(configuration.TargetPropertyId, vault),
				SuggestionMappingTerm = "Category",
			};
			batchAction.PropertyValueMappings.Add(propertyMapping);

			return bpConfiguration;
		}
	}
}
