/*
 * Turns vault app metadata suggestions into property values for a migrated object.
 * GetPropertiesFromVaultApps drives the flow: InvokeVaultApps copies each file of the object to a
 * temporary file and asks every required vault app for suggestions through InvokeVaultApp, which
 * runs one extraction at a time under objectLock. FilterSuggestionsByConfiguration keeps only the
 * suggestions for properties that the scenario settings name. The broker then filters the combined
 * suggestions by multiplicity, maps them to property values and picks out the ones that changed.
 * The method merges those into the object's current properties, adding the default class when no
 * class is among them, and uses the broker's cached class workflows to add a workflow and property
 * 99.
 */
using CyviRel.BatchProcessor;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.BatchProcessor.Scenarios;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Configuration;
using MFilesAPI;
using System;
using CyviRel.BatchProcessor.Scenarios.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components
{
	/// <summary>
	/// Utility class for invoking the Vault Apps.
	/// </summary>
	public class SmartServiceUtilities
	{
		/// <summary>
		/// Shared across calls; GetPropertiesFromVaultApps relies on it for multiplicity filtering,
		/// mapping, change detection and the class-to-workflow cache.
		/// </summary>
		private SmartServiceBroker smartServiceBroker;
		/// <summary>
		/// Locked in InvokeVaultApp, so that for this instance only one vault app extraction and
		/// its log messages run at a time.
		/// </summary>
		internal object objectLock = new object();

		public SmartServiceUtilities(IMessageSink messageSink, IBatchProcessorService batchProcessorService)
		{
			this.smartServiceBroker = new SmartServiceBroker(messageSink, batchProcessorService);
		}

		/// <summary>
		/// Makes a default set of properties (actually class only).
		/// </summary>
		/// <returns>PropertyValues object.</returns>
		private PropertyValues DefaultProperties(MigrationInstanceModel instanceModel, Vault vault)
		{
			// Used when no vault app returned any suggestion; the class is resolved from the
			// default class GUID, and the result holds only that one property.
			SmartMigrationMultiConfiguration configuration = instanceModel.Configuration as SmartMigrationMultiConfiguration;
			PropertyValues properties = new PropertyValues();
			PropertyValue pv = new PropertyValue { PropertyDef = (int)MFilesAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefClass };
			pv.Value.SetValue(MFilesAPI.MFDataType.MFDatatypeLookup, vault.ClassOperations.GetObjectClassIDByGUID(configuration.MigrationConfiguration.DefaultClass.Guid));
			properties.Add(-1, pv);
			return properties;
		}

		/// <summary>
		/// Invokes all Vault Apps.
		/// </summary>
		/// <param name="ovap">Object version and properties.</param>
		/// <param name="appContext">Application context.</param>
		/// <param name="operationContext">Operation context.</param>
		/// <param name="component">Migration component.</param>
		/// <param name="scenarioConfiguration">Configuration for filtering the suggestions.</param>
		/// <returns>The metadata suggestions of all Vault Apps.</returns>
		private MetadataResult InvokeVaultApps(MFilesAPI.ObjectVersionAndProperties ovap, IApplicationContext appContext, IOperationContext operationContext, SmartMigrationComponent component, ExtractMetadataScenarioConfiguration scenarioConfiguration = null)
		{
			// Read once from the external repository filter settings and passed to every file
			// accessor.
			bool unpackContainerFiles = component.Configuration.MigrationConfiguration.ExternalRepository.ObjectFilterCriteria.UnpackContainerFiles;
			MetadataResult results = new MetadataResult();
			// Suggestions from all files and all required vault apps are appended into one result;
			// an object with no files yields an empty result.
			foreach(ObjectFile file in ovap.VersionData.Files)
			{
				ObjVer objVer = ovap.ObjVer;
				ObjID objID = objVer.ObjID;
				CyviRel.BatchProcessor.Helpers.VaultObjectFileAccessor fa = new CyviRel.BatchProcessor.Helpers.VaultObjectFileAccessor(appContext, ovap, file, unpackContainerFiles);
				// Each file gets its own temporary file, which the finally block deletes even when
				// a step inside throws.
				string localPathTemp = Path.GetTempFileName();
				try
				{
					// Write the file content to a temporary file.
					File.WriteAllText(localPathTemp, fa.GetFileContentAsync(appContext.PermanentVault, true).GetAwaiter().GetResult());
					FileContentSourceCollection sources = new FileContentSourceCollection
						{
							new CyviRel.BatchProcessor.Components.FileContentSourceWrapper(appContext.ServerAccess, fa, localPathTemp)
						};
					// The request is built once per file and reused for every vault app.
					MetadataRequest request = MetadataRequest.Rephrase(new CyviRel.BatchProcessor.Components.MetadataRequestWrapper(ovap.Properties, sources, objID.Type, objVer, ""), null, "SmartMetadata_InvokeSmartClassifier");
					MetadataResult temp = null;
					foreach(string vaultAppId in component.Configuration.RequiredVaultApps)
					{
						// First throws if a configured app ID is missing from the well-known list;
						// the label is used only in log messages.
						string vaultAppName = WellKnownVaultApps.WellKnownVaultAppList.Where(x => x.Identifier.Equals(vaultAppId)).First().Label;
						IMetadataExtractorComponent metadataExtractor = component.GetApplicationExtension(vaultAppId);
						temp = InvokeVaultApp(operationContext, appContext, request, component, vaultAppName, metadataExtractor);
						// A null result is skipped; when scenario settings are given, only the
						// suggestions for properties chosen for this app are kept.
						if(temp != null)
						{
							if(scenarioConfiguration != null)
							{
								foreach(MetadataSuggestion suggestion in FilterSuggestionsByConfiguration(scenarioConfiguration, temp, vaultAppId, appContext.PermanentVault))
								{
									results.Suggestions.Add(suggestion);
								}
							}
							else
							{
								foreach(MetadataSuggestion suggestion in temp.Suggestions)
								{
									results.Suggestions.Add(suggestion);
								}
							}
						}
					}
				}
				finally
				{
					File.Delete(localPathTemp);
				}
			}
			return results;
		}

		private MetadataSuggestionCollection FilterSuggestionsByConfiguration(ExtractMetadataScenarioConfiguration scenarioConfiguration, MetadataResult metadataResult, string vaultAppId, MFilesAPI.Vault vault)
		{
			Dictionary<string, List<MFIdentifier>> filteredSelections = new Dictionary<string, List<MFIdentifier>>();
			MetadataResult filteredResults = new MetadataResult();
			// Both branches build a map from vault app name to the properties allowed for it: one
			// lists properties per app, and the other lists apps per property and is inverted
			// here.
			if(scenarioConfiguration.VaultAppOrProperty == ExtractMetadataScenario.VaultApplication)
			{
				foreach(VaultAppSelection cs in scenarioConfiguration.VaultAppScenario)
				{
					List<MFIdentifier> properties = new List<MFIdentifier>();
					foreach(PropertyAndStrategySelection ps in cs.PropertiesAndStrategies)
					{
						properties.Add(ps.Property);
					}
					// Add throws if two selections share a vault app name.
					filteredSelections.Add(cs.VaultAppName, properties);
				}
			}
			else if(scenarioConfiguration.VaultAppOrProperty == ExtractMetadataScenario.Property)
			{
				foreach(PropertySelection ps in scenarioConfiguration.PropertySelectionScenario)
				{
					foreach(VaultAppAndStrategySelection vaas in ps.VaultApps)
					{
						// A property listed under several apps is appended to each of those apps'
						// lists.
						if(filteredSelections.ContainsKey(vaas.VaultAppName))
						{
							filteredSelections[vaas.VaultAppName].Add(ps.Property);
						}
						else
						{
							filteredSelections.Add(vaas.VaultAppName, new List<MFIdentifier> { ps.Property });
						}
					}
				}
			}
			else
			{
				throw new ApplicationException($"Discovery setting \"Suggestion Strategy\" must be set to \"Property\" or \"Vault Application\".");
			}

			foreach(MetadataSuggestion suggestion in metadataResult.Suggestions)
			{
				// The property ID is taken from the PropertyDefId custom data when present,
				// otherwise from the suggestion type, and it is compared as a string.
				string type = suggestion.CustomData.ContainsKey("PropertyDefId") ? suggestion.CustomData["PropertyDefId"] : suggestion.Type;
				// The map is looked up with the vaultAppId argument; when it has no such key,
				// every suggestion from this app is dropped.
				if(filteredSelections.ContainsKey(vaultAppId))
				{
					foreach(MFIdentifier mfi in filteredSelections[vaultAppId])
					{
						// Each configured identifier is resolved to an ID and compared as text: an
						// entry resolving to 1025 keeps a suggestion whose PropertyDefId is
						// "1025", and a suggestion is added once for each matching entry.
						if(CyviRel.AIVaultAppFramework.Helpers.MFIdentifierHelper.ResolvePropertyDefId(mfi, vault).ToString() == type)
						{
							filteredResults.Suggestions.Add(suggestion);
						}
					}
				}
			}
			return filteredResults.Suggestions;
		}

		/// <summary>
		/// Get metadata from Vault Apps.
		/// </summary>
		/// <param name="ovap">Object version and Properties.</param>
		/// <param name="batchAction">Batch action</param>
		/// <param name="component">Migration component.</param>
		/// <param name="applicationContext">App context.</param>
		/// <param name="operationContext">Operation context.</param>
		/// <returns>PropertyValues to update Vault with.</returns>
		internal MFilesAPI.PropertyValues GetPropertiesFromVaultApps(MFilesAPI.ObjectVersionAndProperties ovap, BatchAction batchAction, SmartMigrationComponent component, IApplicationContext applicationContext, Extensibility.Applications.IOperationContext operationContext)
		{
			MFilesAPI.ObjVer objVer = ovap.ObjVer;
			MFilesAPI.PropertyValues initialPropertyValues = ovap.Properties;
			MigrationInstanceState m_instanceState = component.instanceModel.State as MigrationInstanceState;
			SmartMigrationMultiConfiguration configuration = component.Configuration;

			// Call Vault Apps for metadata.
			MetadataResult results = InvokeVaultApps(ovap, applicationContext, operationContext, component, configuration.MigrationConfiguration.IntelligenceServicesConfiguration);

			// Handle the results.
			// Assume that there is at least one mapping (to Class).
			if(batchAction == null || batchAction.PropertyValueMappings == null)
			{
				// The vault apps have already been invoked at this point, so they run even when
				// null is returned here.
				return null;
			}

			PropertyValues newPropertyValues;

			// With suggestions, they are narrowed by multiplicity settings and mapped through the
			// batch action; with none, only the default class is proposed.
			if(results.Suggestions.Count > 0)
			{
				MetadataResult filteredResults = smartServiceBroker.FilterSuggestionsByMultiplicitySettings(results, batchAction, objVer.ObjID, configuration.MigrationConfiguration.IntelligenceServicesConfiguration);
				newPropertyValues = smartServiceBroker.MapPropertyValues(batchAction, filteredResults, applicationContext, component.instanceModel.InstanceId, objVer.ObjID);
			}
			else
			{
				newPropertyValues = DefaultProperties(component.instanceModel, applicationContext.PermanentVault);
			}

			// Check for changed properties.
			List<PropertyValue> changedProperties = smartServiceBroker.GetChangedPropertyValues(initialPropertyValues, newPropertyValues, component.Configuration.MigrationConfiguration.OverwriteValues);
			// The broker picks the values that differ from the current ones, taking the
			// OverwriteValues setting into account, and their count is added to the instance
			// state.
			m_instanceState.IntelligenceServicesPropertiesAdded += changedProperties.Count;

			// Handle objects without metadata from SmartClassification (with Overwrite unselected).
			PropertyValue classProperty = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass };
			// This fallback uses the default class ID directly, while DefaultProperties resolves
			// it from the GUID.
			classProperty.Value.SetValue(MFDataType.MFDatatypeLookup, component.Configuration.MigrationConfiguration.DefaultClass.ID);
			PropertyValue pValue = changedProperties.FirstOrDefault(p => p.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);
			// When no class is among the changed values, the default class is added, so the update
			// always carries a class.
			if(pValue == null)
			{
				changedProperties.Add(classProperty);
			}
			else
			{
				int val = pValue.Value.GetLookupID();
				// For a changed class with a cached entry, element 0 becomes the workflow and
				// element 1 the value of property 99; a workflow of 0 adds nothing.
				if(smartServiceBroker.CachedClassWorkflows.TryGetValue(val, out int[] workflowState))
				{
					if(workflowState[0] != 0)
					{
						PropertyValue wfProperty = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow };
						wfProperty.TypedValue.SetValue(MFDataType.MFDatatypeLookup, workflowState[0]);
						// These go straight into initialPropertyValues rather than
						// changedProperties, so the merge loop below does not remove an existing
						// copy first.
						initialPropertyValues.Add(-1, wfProperty);
						PropertyValue stateProperty = new PropertyValue { PropertyDef = 99 };
						stateProperty.TypedValue.SetValue(MFDataType.MFDatatypeLookup, workflowState[1]);
						initialPropertyValues.Add(-1, stateProperty);
					}
				}
			}

			// Prepare the propertyvalues for Object Update.
			foreach(PropertyValue property in changedProperties)
			{
				// Each changed value replaces any existing value of the same property: if the
				// current class is 1 and the change sets 5, the class at its old index is removed
				// and 5 is appended.
				int oldPropIndex = initialPropertyValues.IndexOf(property.PropertyDef);
				if(oldPropIndex >= 0)
				{
					initialPropertyValues.Remove(oldPropIndex);
				}
				initialPropertyValues.Add(-1, property);
			}

			// The returned collection is initialPropertyValues, taken from ovap.Properties, with
			// the changes merged in.
			return initialPropertyValues;
		}

		// Invokes metadata creation in Vault Apps for an object.
		private MetadataResult InvokeVaultApp(IOperationContext operationContext, IApplicationContext application, MetadataRequest request, SmartMigrationComponent component, string vaultAppName, IMetadataExtractorComponent metadataExtractor)
		{
			MetadataResult results = new MetadataResult();
			try
			{
				// The lock covers the extraction and both log messages, so calls through this
				// instance never overlap.
				lock(objectLock)
				{
					component.AddMsg(component.instanceModel.State.InstanceId, "Invoking " + vaultAppName + ".");
					results = metadataExtractor.ExtractMetadata(operationContext, request, new OperationOptions());
					component.AddMsg(component.instanceModel.State
						.InstanceId, $"{vaultAppName} returned {results.Suggestions.Count} results.");
					return results;
				}
			}
			catch(Exception e)
			{
				// On failure the error is logged and reported, and the result created at the start
				// is returned, empty unless the extraction had already finished.
				component.AddMsg(component.instanceModel.State.InstanceId, vaultAppName + " had an error.");
				component.ReportException(e, null);
			}
			return results;
		}
	}
}
