using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Framework.Common.Declaration;
using CyviRel.Extensibility.Framework.Common;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
    /// <summary>
    /// What information constatutes a configured object type
    /// </summary>
    [JsonConfEditor(UseNonPublicMembers = true)]
    [Serializable]
    [DataContract]
    public class ExternalObjectTypeConfiguration : IInstanceConfiguration
    {
        #region IInstanceConfiguration impl

        /// <summary>
        /// False when there is no declaration, so a configuration without general settings never
        /// counts as enabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                // Reads the declaration's own Enabled, which for the stored data class comes from
                // EnabledData.
                return this.Declaration?.Enabled ?? false;
            }
        }

        /// <inheritdoc />
        public string DisplayName
        {
            get
            {
                // Null when there is no declaration; callers must handle a missing display name.
                return this.Declaration?.DisplayName;
            }
        }

        /// <inheritdoc />
        public string Description
        {
            get
            {
                // Always empty; this configuration keeps no separate description.
                return string.Empty;
            }
        }

        #endregion

        /// <summary>
        /// Configuration checkbox for whether or not there's an assigned object type vs hte one in configuration
        /// </summary>
        internal bool ObjectTypeConflict
        {
            get
            {
                // Read-only view of the stored flag; only the manager sets it, when comparing
                // against the vault's object type.
                return this.ObjectTypeConflictData;
            }
        }

        /// <summary>
        /// The editor shows this only while the stored flag is true, and the mask accepts only
        /// false, so an admin can clear the flag but never set it.
        /// </summary>
        [JsonConfEditor(Label = "Object Type Mismatch", HelpText = "Set this option to \"No\" and save the configuration to update the object type properties to match the configuration.", ShowWhen = ".parent._children{ .key == 'objectTypeConflict' && .value }", RegExMask = "false")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [DataMember(Name = "objectTypeConflict", EmitDefaultValue = false, Order = 0)]
        internal bool ObjectTypeConflictData { get; set; } = false;
        
        /// <summary>
        /// Getting/setting declaration of this object type.
        /// </summary>
        public ExternalObjectTypeDeclaration Declaration
        {
            get
            {
                // Exposes the serialized data through the public declaration type without letting
                // callers replace it.
                return this.DeclarationData;
            }
        }

        /// <summary>
        /// Configuration settings for external object type connection.
        /// </summary>
        [JsonConfEditor(Label = "General Settings", Options = "{\"autoExpand\":true}")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [DataMember(Name = "declaration", Order = 1)]
        internal ExternalObjectTypeDeclarationData DeclarationData { get; set; } = new ExternalObjectTypeDeclarationData();

        /// <summary>
        /// Options used when validating the configuration, including cache options.
        /// </summary>
        [JsonConfEditor(Label = "Validation Cache", HelpText = "These settings control if and how validation findings are cached to reducethe number of times the same configuration is validated against the same version of the vault structure.", Hidden = true, ShowWhen = ".parent._children{ .key == 'validationCache' && .value }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [DataMember(Name = "validationCache", EmitDefaultValue = false, Order = 3)]
        public ValidationFindingCacheOptions ValidationFindingCacheOptions { get; set; }

        /// <summary>
        /// Setting/getting the column mapping for this object type.
        /// </summary>
        [IgnoreDataMember]
        public virtual List<ColumnMappingData> ColumnMapping { get; set; }

        /// <summary>
        /// If true, this configuration object does not represent a "real" configuration,
        /// but represents an external object type that is being autodetected.
        /// </summary>
        [IgnoreDataMember]
        public bool PlaceholderOnly { get; set; }
    }

    /// <summary>
    /// Object type configuration. As multiple external object types may use the same configuration, such configuration should contain the common settings related to the specified configuration mechanism.
    /// For example a database access routine would have a single per-object-type configuration class containing the connection string and the query used to retrieve the data.
    /// </summary>
    /// <typeparam name="TConfig">What type is used to specify custom configuration?</typeparam>
    [DataContract]
    public class ExternalObjectTypeConfiguration<TConfig> : ExternalObjectTypeConfiguration<TConfig, ColumnMappingData>
        where TConfig : class, new()
    {
    }

    /// <summary>
    /// Object type configuration. As multiple external object types may use the same configuration, such configuration should contain the common settings related to the specified configuration mechanism.
    /// For example a database access routine would have a single per-object-type configuration class containing the connection string and the query used to retrieve the data.
    /// </summary>
    /// <typeparam name="TConfig">What type is used to specify custom configuration?</typeparam>
    /// <typeparam name="TMapping">Indicates which type of column mapping is used.</typeparam>
    [DataContract]
    public class ExternalObjectTypeConfiguration<TConfig, TMapping> : ExternalObjectTypeConfiguration
        where TConfig : class, new()
        where TMapping : ColumnMappingData, new()
    {
        /// <summary>
        /// Setting/getting the column mapping for this object type.
        /// </summary>
        [IgnoreDataMember]
        public override List<ColumnMappingData> ColumnMapping
        {
            get
            {
                // Returns a new list on each read, so adding to or removing from the result does
                // not change ColumnMappingEx.
                return this.ColumnMappingEx.Cast<ColumnMappingData>().ToList();
            }
            set
            {
                // Entries already of TMapping are kept as they are; any other ColumnMappingData is
                // copied into a new TMapping so the typed list can hold it.
                List<TMapping> mappingList = new List<TMapping>();
                // A null value throws here; assign an empty list to clear the mappings.
                value.ForEach(entry =>
                {
                    if (!(entry is TMapping mapping))
                    {
                        mapping = new TMapping();
                        mapping.CopyFrom(entry);
                    }
                    mappingList.Add(mapping);
                });
                // Replaces the whole list rather than merging, so earlier mappings are dropped.
                this.ColumnMappingEx = mappingList;
            }
        }


        /// <summary>
        /// Service-specific settings (e.g. database connection details).
        /// </summary>
        [JsonConfEditor(Label = "Service-Specific Settings", Options = "{\"autoExpand\":true}")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [DataMember(Name = "customConfiguration", Order = 2)]
        public TConfig CustomConfiguration { get; set; } = new TConfig();

        /// <summary>
        /// Column mapping settings.
        /// </summary>
        [JsonConfEditor(Label = "Column Mappings", ChildName = "Column", IsRequired = false, ForceChildLeafBehavior = true, HelpText = "Settings related to mapping source columns to M-Files properties. \n\nImportant: Do not specify the mappings manually. When you save the configuration, the mappings will be automatically created and updated if the service allows it.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [DataMember(Name = "columnMapping", IsRequired = false, Order = 4)]
        public List<TMapping> ColumnMappingEx { get; set; } = new List<TMapping>();
    }


    /// <summary>
    /// Stored form of the declaration; its internal members are shown in the editor because of
    /// UseNonPublicMembers.
    /// </summary>
    [DataContract]
    [JsonConfEditor(UseNonPublicMembers = true, ForceLeafBehavior = true)]
    [Serializable]
    internal sealed class ExternalObjectTypeDeclarationData : ExternalObjectTypeDeclaration
    {
        /// <inheritdoc />
        public override bool Enabled
        {
            get
            {
                return this.EnabledData;
            }
        }



        /// <inheritdoc />
        [JsonConfEditor(Label = "Enabled", DefaultValue = false, HelpText = "If this is set to \"Yes\", automatic refresh of the specified external object type is enabled.\nIt is recommended that you resolve all warnings and errors before setting this to \"Yes\". Otherwise, the configuration cannot be saved.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [DataMember(Name = "enabled", IsRequired = false, Order = 2)]
        internal bool EnabledData
        {
            get;
            set;
        }
        

        /// <inheritdoc />
        [JsonConfEditor(Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [DataMember(Name = "displayName", IsRequired = false)]
        public string DisplayNameData { get; set; } = "<New connection>";

        public override string DisplayName
        {
            get
            {
                return DisplayNameData;
            }
        }



        #region IExternalObjectType impl


        /// <inheritdoc />
        public override int? ObjectTypeId
        {
            get 
            {
                // The object type takes precedence; the value list is used only when no resolved
                // object type is set.
                if (!MFIdentifier.IsNullOrUnresolved(ObjectTypeData))
                    return ObjectTypeData.ID;
                if (!MFIdentifier.IsNullOrUnresolved(ValueListData))
                    return ValueListData.ID;
                else
                    return null;
            }
        }

        #endregion

        /// <summary>
        /// The HideWhen expressions hide the other target once one is chosen, so only one of object
        /// type and value list gets filled.
        /// </summary>
        [JsonConfEditor(Label = "Target Object Type", IsRequired = false, HelpText = "Specifies the object type this configuration is for.\n\nImportant: You can't change this value after saving.", HideWhen = ".parent._children{ .key == 'valueList' && .value }.parent._children{ .key == 'objectType' && !.value }")]
        [MFObjType(Required = true, AllowEmpty = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [DataMember(Name = "objectType", IsRequired = false, Order = 3, EmitDefaultValue = false)]
        internal MFIdentifier ObjectTypeData
        {
            get;
            set;
        }


        [JsonConfEditor(Label = "Target Value List", IsRequired = false, HelpText = "Specifies the value list this configuration is for.\n\nImportant: You can't change this value after saving.", HideWhen = ".parent._children{ .key == 'objectType' && .value }.parent._children{ .key == 'valueList' && !.value }")]
        [MFValueList(Required = true, AllowObjTypes = false, AllowEmpty = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [DataMember(Name = "valueList", IsRequired = false, Order = 3, EmitDefaultValue = false)]
        internal MFIdentifier ValueListData
        {
            get;
            set;
        }

        /// <summary>
        /// Hidden older place for column mappings; on load the manager moves them to the
        /// configuration's ColumnMapping and clears this.
        /// </summary>
        [JsonConfEditor(Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [DataMember(Name = "columnMapping", IsRequired = false, EmitDefaultValue = false, Order = 4)]
        internal List<ColumnMappingData> ColumnMappingData
        {
            get;
            set;
        }


        /// <inheritdoc />
        [JsonConfIntegerEditor(Label = "Get Objects Batch Size", DefaultValue = 100, HelpText = "This setting controls how many objects are read from the data source at one call.\nNote that this setting affects only the call between M-Files Server and the external object type service. Calls between the service and the data source depend on the service used.", Min = 1)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [DataMember(Name = "getItemBatchSize", IsRequired = false, Order = 5)]
        internal int GetItemBatchSizeData { get; set; } = 100;

        /// <inheritdoc />
        public override int GetItemBatchSize
        {
            get
            {
                // Defaults to 100; the editor enforces a minimum of 1.
                return GetItemBatchSizeData;
            }
        }

    }
}
