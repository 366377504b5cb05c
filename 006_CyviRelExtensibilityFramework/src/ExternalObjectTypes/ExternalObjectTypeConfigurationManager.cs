using SolviVio.Configuration;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalObjectTypes;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;


namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
	/// <summary>
	/// Class that specifies how external object type configuration is loaded and saved.
	/// </summary>
	public class ExternalObjectTypeConfigurationManager : Applications.ConfigurationManager
	{
		/// <summary>
		/// Reference to the owning application instance.
		/// </summary>
		private readonly Applications.VaultApplication owningApplication;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="vaultApplication">The owning application instance.</param>
		public ExternalObjectTypeConfigurationManager(Applications.VaultApplication vaultApplication) : base(vaultApplication)
		{
			this.owningApplication = vaultApplication;
		}

		/// <summary>
		/// Shared across all managers and keyed by metadata structure version, so every access must
		/// hold the lock on this dictionary.
		/// </summary>
		private static Dictionary<int, StructureCache> structureCaches = new Dictionary<int, StructureCache>();
		/// <inheritdoc />
		public override TConfig LoadConfiguration<TConfig>(IOperationContext operationContext, IService service, string instance)
		{
			var ret = base.LoadConfiguration<TConfig>(operationContext, service, instance);

			if (ret is ExternalObjectTypeConfiguration etc)
			{
				// Moves mappings from the declaration only when the configuration has none of its
				// own, so existing top-level mappings always win.
				if (etc.ColumnMapping == null || etc.ColumnMapping.Count == 0)
				{
					if (etc.DeclarationData?.ColumnMappingData?.Count > 0)
					{
						etc.ColumnMapping = etc.DeclarationData.ColumnMappingData;
						// Cleared after the move so the mappings are not kept in two places on the
						// next save.
						etc.DeclarationData.ColumnMappingData = null;
					}
				}
			}

			// Runs for every configuration type; the update method itself skips types that are not
			// external object type configurations.
			this.UpdateConfigFromObjectType<TConfig>(operationContext, service, ret);
			return ret;
		}

		/// <summary>
		/// Loads the configuration without performing any extra steps, like updating the configuration from the actual 
		/// metadata structure of the vault.
		/// </summary>
		/// <typeparam name="TConfig">The configuration type.</typeparam>
		/// <param name="operationContext">Information about the current operation (such as user session).</param>
		/// <param name="service">The service under which the configuration is stored.</param>
		/// <param name="instance">The instance being loaded.</param>
		/// <returns>The deserialized loaded configuration.</returns>
		public TConfig LoadConfigurationOnly<TConfig>(IOperationContext operationContext, IService service, string instance)
			where TConfig : ExternalObjectTypeConfiguration, new()
		{
			return base.LoadConfiguration<TConfig>(operationContext, service, instance);
		}


		/// <inheritdoc />
		public override string LoadConfigurationData<TConfig>(IOperationContext operationContext, IService service, string instance)
		{
			// Goes through the full load, so the serialized data includes names, enabled state and
			// the conflict flag taken from the vault.
			var ret = this.LoadConfiguration<TConfig>(operationContext, service, instance);
			return SerializeConfiguration(service, ret);
		}


		/// <summary>
		/// Updates object type configuration data with the data required from the object type administration.
		/// </summary>
		/// <typeparam name="TConfig">The configuration type.</typeparam>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="service">The service for which configuration is being loaded.</param>
		/// <param name="config">The configuration object.</param>
		protected virtual void UpdateConfigFromObjectType<TConfig>(IOperationContext operationContext, IService service, TConfig config)
		{
			if (!(config is ExternalObjectTypeConfiguration etc))
				return;

			StructureCache structureCache;
			// A new structure version gets a new cache, so resolutions made against an older vault
			// structure are not reused.
			int structureVersion = operationContext.GetMetadataStructureVersionId();
			lock (structureCaches)
			{
				if (!structureCaches.TryGetValue(structureVersion, out structureCache))
				{
					structureCaches[structureVersion] = structureCache = new StructureCache(CacheFailedReferenceResolutions());

					// Prune the older entries.
					int minVer = structureVersion - 5;
					foreach (var k in structureCaches.Keys.Where(k => k < minVer).ToList())
						structureCaches.Remove(k);
				}
			}

			bool objectTypeConflict = false;

			var decl = etc.DeclarationData;
			// Both identifiers are resolved through the value list lookup; object types are also
			// value lists in the vault.
			decl.ObjectTypeData = structureCache.ResolveValueList(operationContext, decl.ObjectTypeData);
			decl.ValueListData = structureCache.ResolveValueList(operationContext, decl.ValueListData);

			// No resolved target means nothing to compare with, so the conflict flag keeps its
			// loaded value.
			if (!etc.Declaration.ObjectTypeId.HasValue)
				return; // new declaration, no object type data yet (maybe)

			var objectAdmin = structureCache.GetObjTypeAdmin(operationContext, etc.Declaration.ObjectTypeId.Value);

			etc.DeclarationData.DisplayNameData = GetNameForTargetConfig(objectAdmin.ObjectType);
			// Enabled state and display name are always overwritten from the vault, so values
			// saved in the configuration are not what is shown.
			etc.DeclarationData.EnabledData = !objectAdmin.ObjectType.DisableExternalConnection;

			// An empty vault mapping or a different count counts as a conflict without comparing
			// entries.
			if (objectAdmin.ColumnMappings.Count == 0 ||
				objectAdmin.ColumnMappings.Count != etc.ColumnMapping.Count)
				objectTypeConflict = true;
			else
			{
				foreach(var cm in etc.ColumnMapping)
				{
					// Property identifiers are resolved first so equality with the vault entries
					// compares resolved IDs.
					cm.TargetProperty = structureCache.ResolvePropertyDef(operationContext, cm.TargetProperty);
				}
				var realObjType = objectAdmin.ObjectType.RealObjectType;

				// The vault collection is 1-based, hence starting at 1 and running to Count
				// inclusive.
				for (int i = 1; i <= objectAdmin.ColumnMappings.Count; i++)
				{
					var foundEntry = this.CreateFromObjTypeColumnMapping(realObjType, objectAdmin.ColumnMappings[i]);
					// Relies on ColumnMappingData equality; only vault entries are checked against
					// the configuration, and the equal counts cover the other direction.
					if (!etc.ColumnMapping.Contains(foundEntry))
					{
						objectTypeConflict = true;
						break;
					}
				}
			}

			// A configuration with no mappings is never flagged, even if the vault has some.
			if (etc.ColumnMapping.Count == 0)
				objectTypeConflict = false;

			etc.ObjectTypeConflictData = objectTypeConflict;
		}

		/// <summary>
		/// This is a kill switch, which allows the caching behavior when determining references to be reverted.
		/// This is done, because previous version did not behave as pretty, and this allows a full revert in case
		/// of unforseen issues.
		/// This method can be overridden by others in inhering class to force the behavior. 
		/// </summary>
		protected virtual bool CacheFailedReferenceResolutions()
		{
			return !FailedResolutionKillSwitch.LegacyBehaviorRequested(() => this.owningApplication?.ApplicationContext);
		}

		
		/// <summary>
		/// Updates declaration column mappings from object type data.
		/// </summary>
		/// <typeparam name="TConfig">The configuration type.</typeparam>
		/// <param name="objectAdmin">The object type.</param>
		/// <param name="config">The configuration.</param>
		public virtual void UpdateMappingsFromObjectType<TConfig>(MFilesAPI.ObjTypeAdmin objectAdmin, TConfig config)
		{
			if (!(config is ExternalObjectTypeConfiguration etc))
				return;

			if (objectAdmin.ColumnMappings.Count > 0)
			{
				var realObjType = objectAdmin.ObjectType.RealObjectType;
				
				// this is to make sure that if there has never been any data here,
				// real object types will be forced to have data,
				// valuelist types will stay working the way they do
				if (!realObjType 
				    && objectAdmin.ColumnMappings.Count == 2 
				    && string.IsNullOrEmpty(objectAdmin.ColumnMappings[1].SourceField) 
				    && string.IsNullOrEmpty(objectAdmin.ColumnMappings[2].SourceField))
					return;

				List<ColumnMappingData> newMappings = new List<ColumnMappingData>();
				for (int i = 1; i <= objectAdmin.ColumnMappings.Count; i++)
				{
					var entry = objectAdmin.ColumnMappings[i];
					newMappings.Add(this.CreateFromObjTypeColumnMapping(realObjType, entry));
				}
				// Replaces all configured mappings with the vault's, in the vault's order.
				etc.ColumnMapping = newMappings;
			}
		}


        /// <summary>
        /// Creates a new column mapping entry from the entry defined in the object type administration.
        /// </summary>
        /// <param name="isRealObjectType">Whether the underlying object type is a true object type or an anonymous value list object type.</param>
        /// <param name="entry">The existing metadata structure.</param>
        /// <returns>A column mapping entry.</returns>
        [SuppressMessage(category: "Microsoft.Maintainability", checkId: "CA1502:AvoidExcessiveComplexity", Justification = "Method is relatively simple despite this.")]
        public ColumnMappingData CreateFromObjTypeColumnMapping(bool isRealObjectType, MFilesAPI.ObjTypeColumnMapping entry)
        {
            var mapping = new ColumnMappingData(isRealObjectType);

            mapping.SourceColumnName = entry.SourceField;
            mapping.SourceType = (int)entry.Type;
            mapping.Ordinal = entry.Ordinal;

			// Pseudo property IDs are checked before the plain property case so they never become
			// a Property mapping.
			if (entry.TargetPropertyDef == ColumnMapping.PSEUDOPROPERTYDEF_IGNORE) // Ignore -property
                mapping.MappingType = ColumnMappingType.Ignore; 
            else if (entry.TargetPropertyDef == ColumnMapping.PSEUDOPROPERTYDEF_OWNER) // Object owner -property
                mapping.MappingType = ColumnMappingType.ObjectOwner; 
            else if (entry.TargetPropertyDef == ColumnMapping.PSEUDOPROPERTYDEF_OBJECTID) // ExternalId -property
                mapping.MappingType = ColumnMappingType.ObjectID; 
            else if (entry.TargetPropertyDef == ColumnMapping.VLI_PROPERTYDEF_PARENT) // Value list parent -property
                mapping.MappingType = ColumnMappingType.ValueListParent;
            else if (!isRealObjectType && entry.TargetPropertyDef == 0) // Value list name -property
                mapping.MappingType = ColumnMappingType.ValueListItem;
            else
            {
                mapping.MappingType = ColumnMappingType.Property;
                mapping.TargetProperty = new MFIdentifier(entry.TargetPropertyDef);
            }


			mapping.Insert = entry.PartOfInsert;
            mapping.Update = entry.PartOfUpdate;

            return mapping;
        }

		/// <summary>
		/// Composes an object type target label for the given object type.
		/// </summary>
		/// <param name="ot">Object type.</param>
		/// <returns>The target label of the object type.</returns>
		public static string GetNameForTargetConfig(MFilesAPI.ObjType ot)
		{
			// For example singular name Customer, real type, ID 101 gives "Customer - Object Type
			// (101)".
			return $"{ot.NameSingular} - {(ot.RealObjectType ? "Object Type" : "Value List")} ({ot.ID})";
		}
	}
}
