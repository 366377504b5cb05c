/*
 * Migrates a batch of objects in one vault call and then finishes each migrated object one at a
 * time. MigrateQueue first builds one migration parameter set per object, adding the default class
 * for unmanaged objects and staging a copy of the path value, then sends them all together. If
 * that call throws, every object in the batch is marked failed and nothing else runs. For each
 * result whose source object policy was fulfilled, it gathers new properties from vault apps,
 * workflow and the staged path, writes them only when something changed, records file size and the
 * migrated ID, and changes permissions. GetMigrationSourceObjectPolicy turns the configured
 * handling of existing items into the vault's policy value.
 */
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components
{
	public static class MigrationUtilities
	{
		internal static void MigrateQueue(Application application, List<MFilesAPI.ObjectVersionAndProperties> ovaps, MigrationInstanceModel instanceModel, SmartMigrationComponent component, Extensibility.Applications.IApplicationContext applicationContext, Extensibility.Applications.IOperationContext operationContext, bool allowIncompleteMetadata)
		{
			// If the configuration is some other type, config is null and its first use below
			// throws.
			Configuration.SmartMigrationMultiConfiguration config = instanceModel.Configuration as Configuration.SmartMigrationMultiConfiguration;
			HashSet<string> migratedManagedObjIDs = new HashSet<string>();
			HashSet<string> migratedUnmanagedObjIDs = new HashSet<string>();
			MFilesAPI.Vault vault = applicationContext.PermanentVault;
			// An empty batch does nothing: no vault call, no errors and no cache refresh.
			if(ovaps.Count > 0)
			{
				// Staged path values are keyed by the object's position in ovaps, so the result
				// loop finds them with the same index i.
				Dictionary<int, MFilesAPI.PropertyValue> oldPaths = new Dictionary<int, MFilesAPI.PropertyValue>();
				MFilesAPI.MFDataType pathDataType = MFilesAPI.MFDataType.MFDatatypeText;
				if(config.MigrationConfiguration.SetPathProperty)
				{
					// Resolved once for the whole batch; the text default is only a placeholder,
					// because pathDataType is read only when SetPathProperty is true.
					pathDataType = CyviRel.AIVaultAppFramework.Helpers.MFIdentifierHelper.ResolvePropertyDefDataType(config.MigrationConfiguration.PathProperty, vault);
				}
				MFilesAPI.MigrateObjectParamsOfMultipleObjects migrateObjectParamsOfMultipleObjects = new MFilesAPI.MigrateObjectParamsOfMultipleObjects();
				foreach(MFilesAPI.ObjectVersionAndProperties ovap in ovaps)
				{
					if(ovap.ObjVer.ObjID.IsUnmanaged())
					{
						migratedUnmanagedObjIDs.Add(ovap.ObjVer.ObjID.ID.ToString());
					}
					else
					{
						migratedManagedObjIDs.Add(ovap.ObjVer.ObjID.ID.ToString());
					}

					MFilesAPI.PropertyValues propertyValuesToSet = new MFilesAPI.PropertyValues();
					// Only unmanaged objects get a class in the migration parameters: the
					// configured default class, looked up by its GUID.
					if(ovap.ObjVer.ObjID.IsUnmanaged())
					{
						MFilesAPI.PropertyValue pv = new MFilesAPI.PropertyValue { PropertyDef = (int)MFilesAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefClass };
						pv.Value.SetValue(MFilesAPI.MFDataType.MFDatatypeLookup, vault.ClassOperations.GetObjectClassIDByGUID(config.MigrationConfiguration.DefaultClass.Guid));
						propertyValuesToSet.Add(-1, pv);
					}

					if(config.MigrationConfiguration.SetPathProperty)
					{
						// Property 103 is read from the source properties; an object without it
						// gets no oldPaths entry, and its path is left alone later.
						MFilesAPI.PropertyValue pv = ovap.Properties.SearchForPropertyEx(103, true);
						if(pv != null)
						{
							MFilesAPI.PropertyValue clone = new MFilesAPI.PropertyValue();
							clone = pv;
							// The value is moved to the configured path property and rewritten
							// from its display text in that property's data type.
							clone.PropertyDef = config.MigrationConfiguration.PathProperty.ID;
							clone.Value.SetValue(pathDataType, pv.Value.DisplayValue);
							// IndexOf returns the first matching position, which equals the loop
							// position unless the same object appears twice in ovaps; a repeated
							// key would make Add throw.
							oldPaths.Add(ovaps.IndexOf(ovap), clone);
						}
					}

					MFilesAPI.MigrateObjectParams params1 = new MFilesAPI.MigrateObjectParams
					{
						PropertyValuesToSet = propertyValuesToSet,
						ObjID = ovap.ObjVer.ObjID,
						MigrationSourceObjectPolicy = GetMigrationSourceObjectPolicy(config.MigrationConfiguration.ExistingItems)
					};
					// Parameters are added in ovaps order, and the result loop depends on that
					// order when it pairs each result with ovaps[i].
					migrateObjectParamsOfMultipleObjects.Add(-1, params1);
				}
				MFilesAPI.MigrationResults migrationResults = null;
				try
				{
					// With the feature flag on, MigrateObjectsEx also receives
					// allowIncompleteMetadata; otherwise MigrateObjects is called without that
					// option.
					if(new Libs.FlaggedFeatures.ApplicationFlaggedFeatures(applicationContext).f52888_RequiredProperties_VaultApps)
					{
						migrationResults = vault.ExternalObjectOperations.MigrateObjectsEx(migrateObjectParamsOfMultipleObjects, allowIncompleteMetadata);
					}
					else
					{
						migrationResults = vault.ExternalObjectOperations.MigrateObjects(migrateObjectParamsOfMultipleObjects);
					}

				}
				catch(Exception e)
				{
					// A failure of the whole call is charged to every object in the batch, one
					// error each, and the method returns without touching any object.
					foreach(MFilesAPI.ObjectVersionAndProperties ovap in ovaps)
					{
						instanceModel.AddError(ovap.ObjVer.ObjID, e);
					}

					component.ReportDiagnosticsMessage(
						e,
						$"Unhandled exception is thrown during the migration. " + $"{ovaps.Count} objects failed" + $" in this batch.");
					return;
				}
				int i = 0;
				// One batch action, shared by every result, maps the class to the "Classification"
				// suggestion term and property 0 to the "GUID" term, under the "Classification"
				// precondition.
				CyviRel.BatchProcessor.ObjectAnalyzer.BatchAction actionGUID = new CyviRel.BatchProcessor.ObjectAnalyzer.BatchAction {
						Type = CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.BatchActionType.SetMetadata,
						DealWithMultipleValues = CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.DealWithMultipleValuesType.DoNotSetMetadata,
						PropertyValueMappings = new List<CyviRel.BatchProcessor.ObjectAnalyzer.Mapping>(),
						Precondition = "Classification"
					};
				CyviRel.BatchProcessor.ObjectAnalyzer.Mapping mappingClassClassification = new CyviRel.BatchProcessor.ObjectAnalyzer.Mapping {
						MfProperty = MFilesAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefClass,
						SuggestionMappingTerm = "Classification"
				};
				CyviRel.BatchProcessor.ObjectAnalyzer.Mapping mappingGUIDGUID = new CyviRel.BatchProcessor.ObjectAnalyzer.Mapping {
						MfProperty = 0,
						SuggestionMappingTerm = "GUID"
				};
				actionGUID.PropertyValueMappings.Add(mappingClassClassification);
				actionGUID.PropertyValueMappings.Add(mappingGUIDGUID);
				// Called once per batch, before any vault app is asked for properties in the loop
				// below.
				component.RefreshCacheWithAppExtensions();
				// Results are walked in order, and i tracks the matching source in ovaps; i is
				// advanced after the try/catch, so a failure on one object does not shift the
				// pairing.
				foreach(MFilesAPI.MigrationResult migrationResult in migrationResults)
				{
					try
					{
						// Only results whose source object policy was fulfilled are finished; the
						// others become errors worded as migration failed for managed IDs and
						// promotion failed for unmanaged ones.
						if(migrationResult.MigrationSourceObjectPolicyFulfilled)
						{
							if(ovaps[i].ObjVer.ObjID.IsUnmanaged())
							{
								migratedUnmanagedObjIDs.Add(ovaps[i].ObjVer.ObjID.ID.ToString());
							}
							else
							{
								migratedManagedObjIDs.Add(ovaps[i].ObjVer.ObjID.ID.ToString());
							}

							MFilesAPI.PropertyValues propsToUpdate = migrationResult.Properties;
							bool objectPromoted = false;
							// Invoke for properties from Vault apps.
							if(config.RequiredVaultApps.Count > 0)
							{
								// When vault apps are configured, the latest version is reloaded
								// and propsToUpdate is replaced by the vault app output, which
								// always counts as a change.
								MFilesAPI.ObjectVersionAndProperties newOvap = vault.ObjectOperations.GetLatestObjectVersionAndProperties(migrationResult.ObjVer.ObjID, false, false);
								propsToUpdate = component.SmartServiceUtilities.GetPropertiesFromVaultApps(newOvap, actionGUID, component, applicationContext, operationContext);
								objectPromoted = true;
							}

							// The workflow helper can change propsToUpdate through the ref
							// argument, and a true result also forces the write below.
							objectPromoted |= CyviRel.BatchProcessor.Helpers.WorkflowHelper.AddWorkflowPropertyIfNecessary(vault, migrationResult.ObjVer, null, ref propsToUpdate);

							// Only objects that had a path value have an entry in oldPaths,
							// keyed by their position in the batch.
							if(oldPaths.ContainsKey(i))
							{
								// Any path value already present is removed first, so the staged
								// value takes its place.
								SolviVio.ExtensionMethods.RemoveProperty(propsToUpdate, config.MigrationConfiguration.PathProperty.ID);
								propsToUpdate.Add(-1, oldPaths[i]);
								objectPromoted = true;
							}

							if(objectPromoted)
							{
								// Properties are written only when at least one step above set
								// objectPromoted; otherwise the object stays as the migration left
								// it.
								application.ApiHelper.SetAllProperties(vault, migrationResult.ObjVer, true, allowIncompleteMetadata, propsToUpdate);
							}

							CyviRel.BatchProcessor.Helpers.ObjectTypeUtilities.TrackFileSize(config, instanceModel, vault, migrationResult.ObjVer.ObjID);

							// The managed flag comes from the source object in ovaps, not from the
							// migrated ID.
							instanceModel.AddMigratedObjID(migrationResult.ObjVer.ObjID, ovaps[i].ObjVer.ObjID.IsManaged());
							vault.ObjectOperations.ChangePermissionsToNamedACL(migrationResult.ObjVer, -1, true);
						}
						else if(migrationResult.ObjVer.ObjID.IsManaged())
						{
							instanceModel.AddError(migrationResult.ObjVer.ObjID, new Exception($"Migration source object policy not fulfilled - migration failed ({AIVaultAppFramework.Helpers.ErrorCodeHelper.LookupErrorCode(migrationResult.ErrorCode)})"));
						}
						else
						{
							instanceModel.AddError(migrationResult.ObjVer.ObjID, new Exception($"Migration source object policy not fulfilled - promotion failed ({AIVaultAppFramework.Helpers.ErrorCodeHelper.LookupErrorCode(migrationResult.ErrorCode)})"));
						}
					}
					catch(System.Exception e)
					{
						// A failure while finishing one object is recorded against its source ID,
						// and the loop continues with the next result.
						instanceModel.AddError(ovaps[i].ObjVer.ObjID, e);

						component.ReportDiagnosticsMessage(
							e,
							$"Unhandled exception is thrown during the object update." + $" 1 object failed" + $" in this batch.");
					}
					i++;
				}
			}
		}

		/// <summary>
		/// Get the Migration Source Object Policy from the configuration.
		/// </summary>
		/// <param name="existingItems">Task to perform on existing items.</param>
		/// <returns>Migration source object policy.</returns>
		private static MFilesAPI.MFMigrationSourceObjectPolicy GetMigrationSourceObjectPolicy(ExternalConnectors.SmartMigration.Configuration.MigrationConfiguration.ExistingItemHandle existingItems)
		{
			// Keep, Delete and Destroy map one to one; any other value yields the Unknown policy
			// rather than an error.
			switch(existingItems)
			{
				case Configuration.MigrationConfiguration.ExistingItemHandle.Keep:
					return MFilesAPI.MFMigrationSourceObjectPolicy.MFMigrationSourceObjectPolicyKeep;
				case Configuration.MigrationConfiguration.ExistingItemHandle.Delete:
					return MFilesAPI.MFMigrationSourceObjectPolicy.MFMigrationSourceObjectPolicyDelete;
				case Configuration.MigrationConfiguration.ExistingItemHandle.Destroy:
					return MFilesAPI.MFMigrationSourceObjectPolicy.MFMigrationSourceObjectPolicyDestroy;
				default:
					return MFilesAPI.MFMigrationSourceObjectPolicy.MFMigrationSourceObjectPolicyUnknown;
			}
		}
	}
}
