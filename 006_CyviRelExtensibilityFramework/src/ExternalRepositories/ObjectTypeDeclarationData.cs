using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.ExternalRepositories.Declaration;
using SolviVio.Configuration;
using MFilesAPI;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
	/// <summary>
	/// Object type declaration data.
	/// </summary>
	[Serializable]
	[DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    // ReSharper disable once ClassNeverInstantiated.Local
    internal sealed class ObjectTypeDeclarationData : ObjectTypeDeclaration
    {
        /// <summary>
        /// Instantiates an object type declaration.
        /// </summary>
        internal ObjectTypeDeclarationData()
        {
        }

        /// <summary>
        /// Instantiates an object type declaration.
        /// </summary>
        internal ObjectTypeDeclarationData(string externalType, MFIdentifier objectType)
        {
	        // No validation here; an empty external type is rejected only later, when
	        // BuildMappings runs.
	        this.ExternalTypeData = externalType;
            this.ObjectTypeData = objectType;
        }

        /// <summary>
        /// The M-Files object type to which this mapping applies.
        /// </summary>
        public override int? ObjectTypeId
        {
            // Unresolved or missing object types yield null rather than an ID, so callers must
            // handle a mapping without a usable type.
            get
            {
                // Could not find the object type.
                if (MFIdentifier.IsNullOrUnresolved(ObjectTypeData))
                    return null;
                // Return the ID.
                return ObjectTypeData.ID;
            }
        }

        /// <summary>
        /// The M-Files object type to which this mapping applies.
        /// </summary>
        [DataMember(Name = "objectType", IsRequired = false, Order = 1)]
        [MFObjType(Required = true)]
        [JsonConfEditor(Label = "M-Files Object Type", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal MFIdentifier ObjectTypeData { get; set; }

        /// <summary>
        /// External type identifier.
        /// </summary>
        public override string ExternalType => ExternalTypeData;

        /// <summary>
        /// External type identifier.
        /// </summary>
        [DataMember(Name = "externalType", IsRequired = false, Order = 2)]
        [JsonConfEditor(Label = "External Type", DefaultValue = "*")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal string ExternalTypeData { get; set; } = "*";

        /// <summary>
        /// The mappings for this.
        /// </summary>
        public override IEnumerable<PropertyDeclaration> Properties => new List<PropertyDeclaration>(this.PropertiesData);

        /// <summary>
        /// The mappings for this.
        /// </summary>
        [DataMember(Name = "properties", Order = 3)]
        [JsonConfEditor(Label = "Properties", ChildName = "Property")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal List<PropertyDeclarationData> PropertiesData { get; set; } = new List<PropertyDeclarationData>();

        /// <summary>
		/// Extensions of external objects to show.
		/// </summary>
		[DataMember(Name = "filteringWhitelist", Order = 3, IsRequired = false)]
        [JsonConfEditor(Label = "Extensions of External Objects to Show", HelpText = "Specify the file extensions of the external objects that should be listed in the vault. Do not specify any extensions to list all objects regardless of their file extension. You can use the \"Extensions of External Objects to Hide\" setting to specify individual extensions of external objects that should not be shown in the vault. \n\nObjects excluded from the listing based on this setting are not indexed, either.", ChildName = "Extension")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal List<ObjectFilteringOptionData> WhitelistData { get; set; } = new List<ObjectFilteringOptionData>();

        /// <summary>
        /// Extensions of external objects to show.
        /// </summary>
        public override IEnumerable<ObjectFilteringOption> Whitelist => new List<ObjectFilteringOption>(this.WhitelistData);

        /// <summary>
		/// Extensions of external objects to hide.
		/// </summary>
		[DataMember(Name = "filteringOptions", Order = 3)]
        [JsonConfEditor(Label = "Extensions of External Objects to Hide", HelpText = "Specify the file extensions of the external repository objects that should not be listed in the vault. This setting overrides any inclusions set via the \"Extensions of External Objects to Show\" setting. \n\nObjects excluded from the listing based on this setting are not indexed, either.", ChildName = "Extension")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal List<ObjectFilteringOptionData> FilteringOptionsData { get; set; } = new List<ObjectFilteringOptionData>();

        /// <summary>
        /// Extensions of external objects to hide.
        /// </summary>
        public override IEnumerable<ObjectFilteringOption> FilteringOptions => new List<ObjectFilteringOption>(this.FilteringOptionsData);

        /// <summary>
        /// Build all mappings.
        /// </summary>
        /// <param name="commonProperties">The common property-to-propertydef mappings.</param>
        internal void BuildMappings(IEnumerable<PropertyDeclarationData> commonProperties)
        {
            // Check validity.
            if(string.IsNullOrEmpty(this.ExternalType))
                throw new ApplicationException("External type must be specified.");

            // Discard empty entries.
            var propertiesSetUnderCurrentType = this.PropertiesData.Where(p => 
                null != p
				&& false == MFIdentifier.IsNullOrUnresolved(p.PropertyDefData));

            // The filtered list replaces the original, even when no entry survives.
            this.PropertiesData = propertiesSetUnderCurrentType.ToList();

            // A null common list is allowed and simply adds nothing.
            if (null != commonProperties)
            {
                // Add property mappings
                foreach (var commonProperty in commonProperties)
                {
                    // This reads p.PropertyDefData.ID without a resolution check, so it relies on
                    // the earlier filter having removed null and unresolved entries.
                    if (!this.PropertiesData.Any(p =>
                        p.ExternalProperty == commonProperty.ExternalProperty
                        || p.PropertyDefData.ID == commonProperty.PropertyDefData.ID))
                    {
                        // The same common instance is added to every type that lacks it, so later
                        // edits to one affect all types sharing it.
                        this.PropertiesData.Add(commonProperty);
                    }
                }
            }
        }

        /// <summary>
        /// Findings are collected rather than thrown, so one pass reports every problem; an empty
        /// result means no findings.
        /// </summary>
        internal IEnumerable<ValidationFinding> Validate(IOperationContext operationContext)
        {
            var ret = new List<ValidationFinding>();
            // Report objects cannot be the target of a mapping; an unresolved type is skipped here
            // and left to the required-field check in the editor.
            if (false == MFIdentifier.IsNullOrUnresolved(this.ObjectTypeData)
                && ObjectTypeData.ID == (int)MFBuiltInObjectType.MFBuiltInObjectTypeReport)
            {
                ret.Add(new ValidationFinding(
                    ValidationFindingType.Error,
                    "Declaration",
                    "M-Files Object Type",
                    "Configuration",
                    ErrorStrings.ReportObjectTypeNotAllowedInMappings));
            }

            // Property checks run even when the object type check has already produced an error.
            if (null != this.PropertiesData)
            {
                // Validate all property mappings.
                ret.AddRange(PropertyDeclarationData.ValidateProperties(
                    operationContext,
                    this.PropertiesData));
            }

            return ret;
        }
    }
}
