using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration;
using MFilesAPI;

using MetadataSynchronizationModeData = CyviRel.Extensibility.ExternalRepositories.MetadataSynchronizationMode;
namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
	/// <summary>
	/// Holds metadata mapping options.
	/// </summary>
	[Serializable]
	[DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    // ReSharper disable once ClassNeverInstantiated.Local
    internal sealed class PropertyDeclarationData : PropertyDeclaration
    {
        /// <summary>
        /// External property name.
        /// </summary>
        [DataMember(Name = "externalProperty", IsRequired = false, Order = 2)]
        [JsonConfEditor(Label = "External Property", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal string ExternalPropertyData { get; set; } = "";

        /// <summary>
        /// Instantiates property declaration data.
        /// </summary>
        internal PropertyDeclarationData()
        {
        }

        /// <summary>
        /// Instantiates property declaration data.
        /// </summary>
        internal PropertyDeclarationData(string externalProperty, MFIdentifier internalProperty)
        {
            // Values are stored as given; empty names and duplicates are reported only by
            // ValidateProperties.
            ExternalPropertyData = externalProperty;
            PropertyDefData = internalProperty;
        }

        /// <summary>
        /// M-Files property definition.
        /// </summary>
        public override int? PropertyDefId
        {
            // Null means the property definition is missing or could not be resolved in the vault.
            get
            {
                if (MFIdentifier.IsNullOrUnresolved(this.PropertyDefData))
                    return null;
                else
                    return this.PropertyDefData.ID;
            }
        }

        /// <summary>
        /// M-Files property definition.
        /// </summary>
        [DataMember(Name = "propertyDefinition", IsRequired = false, Order = 1)]
        [MFPropertyDef(Required = true)]
        [JsonConfEditor(Label = "M-Files Property", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal MFIdentifier PropertyDefData { get; set; }
        
        /// <summary>
        /// External property name.
        /// </summary>
        public override string ExternalProperty => ExternalPropertyData;
        
        /// <summary>
        /// Indicates whether metadata is synchronized only when managed objects are created, checked out, or opened.
        /// </summary>
        public override MetadataSynchronizationMode MetadataSynchronizationMode => (MetadataSynchronizationMode)MetadataSynchronizationModeData;

        /// <summary>
        /// Indicates whether metadata is synchronized only when managed objects are created, checked out, or opened.
        /// </summary>
        [DataMember(Name = "metadataSynchronizationMode", IsRequired = false, Order = 3)]
        [JsonConfEditor(Label = "Managed Metadata Synchronization", DefaultValue = MetadataSynchronizationModeData.MigrateForManagedObjects, Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal MetadataSynchronizationModeData MetadataSynchronizationModeData { get; set; }

        /// <summary>
        /// Duplicates are found by comparing each entry only with earlier ones, so with three
        /// entries sharing a name the second and third each produce a finding and the first none.
        /// Null entries are skipped.
        /// </summary>
        internal static IEnumerable<ValidationFinding> ValidateProperties(IOperationContext operationContext, List<PropertyDeclarationData> properties)
        {
            // Entries already seen, including those that produced findings, so later duplicates
            // are still detected.
            var mapped = new List<PropertyDeclarationData>();

            var ret = new List<ValidationFinding>();
            foreach (var propertyDecl in properties.Where(p => null != p))
            {
                // Make sure the external property name is not null/empty.
                if (string.IsNullOrEmpty(propertyDecl.ExternalPropertyData))
                {
                    // An empty name is reported once and excluded from the duplicate-name check,
                    // so several empty names give one finding each rather than duplicate findings.
                    ret.Add(new ValidationFinding(
                        ValidationFindingType.Error,
                        "Declaration",
                        "",
                        "Configuration",
                        ErrorStrings.EmptyExternalPropertyName));
                }
                else
                {
                    // Make sure no external properties are mapped more than once.
                    if (mapped.Any(otherPropertyDecl => otherPropertyDecl.ExternalPropertyData == propertyDecl.ExternalPropertyData))
                    {
                        // Comparison is exact and case-sensitive, so names differing only in case
                        // are not treated as duplicates.
                        ret.Add(new ValidationFinding(
                            ValidationFindingType.Error,
                            "Declaration",
                            propertyDecl.ExternalPropertyData,
                            "Configuration",
                            string.Format(ErrorStrings.ExternalPropertyMappedMoreThanOnce, propertyDecl.ExternalPropertyData)));
                    }
                }

                // Make sure no M-Files property is mapped more than once, even if the external property is empty.
                if (false == MFIdentifier.IsNullOrUnresolved(propertyDecl.PropertyDefData) && mapped.Any(otherPropertyDecl => otherPropertyDecl.PropertyDefId == propertyDecl.PropertyDefData.ID))
                {
                    // Earlier entries are read through PropertyDefId, which is null when their
                    // property definition is missing or unresolved, so such entries never match.
                    ret.Add(new ValidationFinding(
                        ValidationFindingType.Error,
                        "Declaration",
                        propertyDecl.PropertyDefData.ToString(),
                        "Configuration",
                        string.Format(ErrorStrings.CyviRelPropertyMappedMoreThanOnce, propertyDecl.PropertyDefData.ID)));
                }

                // The vault lookup is skipped when PropertyDefData is null or unresolved; the entry
                // is still recorded so later duplicate names are detected.
                if (MFIdentifier.IsNullOrUnresolved(propertyDecl.PropertyDefData))
                {
                    mapped.Add(propertyDecl);
                    continue;
                }
                var mfPropertyDef = operationContext.TransactionVault.PropertyDefOperations.GetPropertyDef(propertyDecl.PropertyDefData.ID);

                // Lookup properties must be specified as ML lookup for not to break the synchronization logic.
                if (mfPropertyDef.DataType == MFDataType.MFDatatypeLookup || mfPropertyDef.DataType == MFDataType.MFDatatypeMultiSelectLookup)
                {
                    // Check if the property is a built-in property.
                    if (mfPropertyDef.ID <= 1000)
                    {
                        // IDs up to and including 1000 are treated as built-in, so 1000 is
                        // rejected and 1001 allowed.
                        ret.Add(new ValidationFinding(
                            ValidationFindingType.Error,
                            "Declaration",
                            propertyDecl.PropertyDefData.ToString(),
                            "Configuration",
                            string.Format(ErrorStrings.BuiltInLookupPropertyUsed, propertyDecl.PropertyDefData.ID)));
                    }
                }

                // Add to list of properties mapped.
                mapped.Add(propertyDecl);
            }

            // Every finding is returned together; an empty list means every entry passed.
            return ret;
        }
	}
}
