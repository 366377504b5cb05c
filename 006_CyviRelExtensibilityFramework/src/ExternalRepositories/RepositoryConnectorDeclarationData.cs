/*
 * Holds a repository connector's administrator-editable configuration and exposes it as the
 * read-only view its base class defines. Each public override reads an internal Data property, and
 * those internal properties carry the serialized names and editor attributes; the class opts the
 * editor into non-public members so it can see them. BuildMappings rewrites the mapping options in
 * place: it drops unmapped properties and unresolved object types, throws on duplicate property
 * mappings, and then hands the surviving properties to each object type. Validate leaves the data
 * untouched and gathers findings for the ACL and mapping settings, consulting the transaction
 * vault of the supplied operation context.
 */
using SolviVio.Configuration;
using SolviVio.Configuration.JsonAdaptor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration.Logging;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.Extensibility.Framework.Common;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
	[Serializable]
	[JsonConfEditor(
		UseNonPublicMembers = true
	)]
    [DataContract]
    internal sealed class RepositoryConnectorDeclarationData : RepositoryConnectorDeclaration
    {
		public override bool Enabled => EnabledData;

		[DataMember(Name = "enabled", IsRequired = false, Order = 1)]
		[JsonConfEditor(
			Label = "Enabled",
			DefaultValue = false
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
		internal bool EnabledData { get; set; } = false;

		public override string DisplayName => DisplayNameData;

		[DataMember(Name = "displayName", IsRequired = false, Order = 2)]
		[TextEditor(
			Label = "Display Name",
			DefaultValue = "",
			MaxLength = 100
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
		internal string DisplayNameData { get; set; } = "";

		/// <summary>
		/// The stored value is exposed through an explicit cast to the public mode type; the editor
		/// default and the initializer both use the Anonymous member of the stored type.
		/// </summary>
		public override ExtensionAuthenticationMode AuthenticationMode => (ExtensionAuthenticationMode)AuthenticationModeData;

		[DataMember(Name = "authenticationType", Order = 3)]
		[JsonConfEditor(
			Label = "Authentication",
			DefaultValue = ExtensionAuthenticationModeData.Anonymous
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
		internal ExtensionAuthenticationModeData AuthenticationModeData { get; set; } = ExtensionAuthenticationModeData.Anonymous;

		public override AclOptions AclOptions => AclOptionsData;

		[DataMember(Name = "permissionsOptions", Order = 4)]
		[JsonConfEditor(
			Label = "Permissions"
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
        internal AclOptionsData AclOptionsData { get; set; } = new AclOptionsData();

		public override AssociationOptions AssociationOptions => AssociationOptionsData;

		[DataMember(Name = "associationOptions", Order = 5)]
		[JsonConfEditor(
			Label = "Automatic Association"
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
		internal AssociationOptionsData AssociationOptionsData { get; set; } = new AssociationOptionsData();

		[DataMember(Name = "mappingOptions", Order = 6)]
		[JsonConfEditor(
			Label = "Mapping"
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
        internal MappingOptionsData MappingOptions { get; set; } = new MappingOptionsData();
        /// <summary>
        /// Copies the mapping options' list into a new List on every read, so callers cannot add or
        /// remove configured entries through it; the List constructor throws if ObjectTypes is
        /// null.
        /// </summary>
        public override IEnumerable<ObjectTypeDeclaration> ObjectTypes => new List<ObjectTypeDeclaration>(MappingOptions.ObjectTypes);

		[DataMember(Name = "searchIndex", Order = 7)]
		[JsonConfEditor(
			Label = "Search Indexing"
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
        internal SearchIndexOptionsData SearchIndexOptionsData { get; set; } = new SearchIndexOptionsData();

		public override SearchIndexOptions SearchIndexOptions => SearchIndexOptionsData;

		[DataMember(Name = "debugOptions", Order = 8)]
		[JsonConfEditor(
			Label = "Debug Options",
			Hidden = true
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
		internal DebugOptionsDeclarationData DebugOptionsData { get; set; } = new DebugOptionsDeclarationData();

		public override DebugOptionsDeclaration DebugOptions => DebugOptionsData;

		[DataMember(Name = "removeInvalidCredentials", IsRequired = false, Order = 9)]
		[JsonConfEditor(
			Label = "Remove Invalid Credentials Automatically",
			Hidden = true,
			DefaultValue = true
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
		internal bool RemoveInvalidCredentialsData { get; set; } = true;

        public override bool RemoveInvalidCredentials => RemoveInvalidCredentialsData;

		[DataMember(Name = "truncateTooLongTexts", IsRequired = false, Order = 10)]
		[JsonConfEditor(
			Hidden = true,
			DefaultValue = false
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
		internal bool TruncateTooLongTextsData { get; set; } = false;

		public override bool TruncateTooLongTexts => TruncateTooLongTextsData;

		[DataMember(Name = "maxCachedSessionAgeInMinutes", IsRequired = false, Order = 11)]
		[JsonConfEditor(
			Hidden = true,
			DefaultValue = 0
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
		internal int MaxCachedSessionAgeInMinutesData { get; set; } = 0;

		public override int MaxCachedSessionAgeInMinutes => MaxCachedSessionAgeInMinutesData;

		/// <summary>
		/// Calculates and sets up the mappings.
		/// </summary>
		internal void BuildMappings()
        {
			// Both collections must be present; a missing one fails with NullReferenceException
			// before anything is rewritten.
			if (this.MappingOptions.CommonProperties == null) throw new NullReferenceException();
			if (this.MappingOptions.ObjectTypes == null) throw new NullReferenceException();

			// Build property mappings.
			var resolvedProperties = new HashSet<PropertyDeclarationData>();
			// Null entries and entries without a PropertyDefId are skipped, so they disappear when
			// the list is replaced after the loop.
			foreach (var resolvedProperty in this.MappingOptions.CommonProperties.Where((p) => p?.PropertyDefId != null))
			{
				// Ensure that properties cannot be mapped - more than once
				if (resolvedProperties.Any((existingProperty) => existingProperty.ExternalProperty == resolvedProperty.ExternalProperty))
					throw new ApplicationException($@"The external property ""{resolvedProperty.ExternalProperty}"" has been mapped to an M-Files property more than once. Remove the duplicate mappings to resolve the issue.");
				// Rejects a second mapping to the same target ID: with external 'Title' mapped to
				// ID 5 and then 'Name' mapped to ID 5, the second entry passes the external-name
				// check but throws here. Either throw leaves CommonProperties as it was, because
				// the replacement only happens after the loop.
				if (resolvedProperties.Any((existingProperty) => existingProperty.PropertyDefData.ID == resolvedProperty.PropertyDefId))
					throw new ApplicationException($"The M-Files property (ID: {resolvedProperty.PropertyDefId}) has been mapped to an " +
						"external property more than once. Remove the duplicate mappings to resolve the issue.");

				// Add the property
				resolvedProperties.Add(resolvedProperty);
			}
			// This same set is what every object type receives below, so object-type mappings only
			// see properties that passed these checks.
			this.MappingOptions.CommonProperties = resolvedProperties.ToList();

			// Build object type mappings.
			var resolvedObjTypes = this.MappingOptions.ObjectTypes.Where(ot => ot?.ObjectTypeData?.IsResolved == true);
			// The query is lazy, so Any and ToList each run the filter. When no object type is
			// resolved, the list is left as it was and all of its original entries go on to the
			// loop below.
			if(resolvedObjTypes.Any())
			{
				this.MappingOptions.ObjectTypes = resolvedObjTypes.ToList();
			}
			foreach(var objTypeDecl in this.MappingOptions.ObjectTypes)
			{
				// Runs after the property list is final, because each object type builds its
				// mappings against the resolved set.
				objTypeDecl.BuildMappings(resolvedProperties);
			}
		}

		/// <summary>
		/// Adds problems to a list instead of throwing, so a single call reports every finding;
		/// exceptions from the vault lookup or from the nested Validate calls pass straight
		/// through.
		/// </summary>
		internal System.Collections.Generic.IEnumerable<SolviVio.Configuration.ValidationFinding> Validate(IOperationContext operationContext)
		{
			var results = new List<SolviVio.Configuration.ValidationFinding>();

			// ACL checks run only when named ACL usage is something other than Never; a null ACL
			// options object skips them entirely.
			if (this.AclOptionsData != null &&
				(this.AclOptionsData).NamedAclUsage != NamedAclUsage.Never)
			{
				if (MFIdentifier.IsNullOrUnresolved(this.AclOptionsData.NamedAclData))
				{
					results.Add(new ValidationFinding(
						SolviVio.Configuration.ValidationFindingType.Error,
						"aclOptions",
						"M-Files NACL",
						"Configuration",
						ErrorStrings.NonValidACL));
				}
				else
				{
					// If the named ACL, its access control list or its custom component is null,
					// the null-conditional chain makes the test false and no finding is added.
					var namedAcl = operationContext.TransactionVault.NamedACLOperations.GetNamedACL(this.AclOptionsData.NamedAclData.ID);
					if((namedAcl?.AccessControlList?.CustomComponent)?.HasPseudoUsers == true)
					{
						results.Add(new ValidationFinding(
							SolviVio.Configuration.ValidationFindingType.Error,
							"aclOptions",
							"M-Files NACL",
							"Configuration",
							ErrorStrings.PseudoUserNACLNotSupported));
					}
				}
			}

			if (this.MappingOptions != null)
			{
				if (this.MappingOptions.CommonProperties != null)
				{
					results.AddRange(PropertyDeclarationData.ValidateProperties(operationContext, this.MappingOptions.CommonProperties));
				}
				if (this.MappingOptions.ObjectTypes != null)
				{
					// Records every non-null declaration already visited, including ones that
					// produced a finding, so each later entry is compared against all of them.
					var validExternalTypes = new List<ObjectTypeDeclarationData>(); // for uniqueness check

					foreach (var objectTypeDecl in this.MappingOptions.ObjectTypes)
					{
						// Null entries are skipped without a finding. The duplicate test uses
						// ordinal, case-sensitive string equality: the external types 'Doc',
						// 'doc', 'Doc' give a single duplicate finding, for the third entry, and
						// an empty name is reported as empty, never as a duplicate.
						if (objectTypeDecl == null)
							continue;
						// Ensure that the external type name is not empty.
						if (string.IsNullOrEmpty(objectTypeDecl.ExternalTypeData))
							results.Add(new ValidationFinding(
								SolviVio.Configuration.ValidationFindingType.Error,
								"Declaration",
								"",
								"Configuration",
								ErrorStrings.EmptyExternalTypeName));
						// Ensure that only one M-Files class is mapped to an external type.
						else if (validExternalTypes.Any((otherObjectTypeDecl) => otherObjectTypeDecl.ExternalTypeData == objectTypeDecl.ExternalTypeData))
							results.Add(new ValidationFinding(
								SolviVio.Configuration.ValidationFindingType.Error,
								"Declaration",
								objectTypeDecl.ExternalTypeData,
								"Configuration",
								string.Format(ErrorStrings.ExternalTypeMappedMoreThanOnce, objectTypeDecl.ExternalTypeData)));
						// Each filtering entry whose extension starts with a period, such as
						// '.pdf' instead of 'pdf', adds its own finding, so two such entries give
						// two errors.
						if (objectTypeDecl.FilteringOptionsData != null)
							foreach (var filteringProp in objectTypeDecl.FilteringOptionsData)
								if (filteringProp?.ExtensionData?.StartsWith(".") == true)
									results.Add(new ValidationFinding(
											SolviVio.Configuration.ValidationFindingType.Error,
											"Declaration",
											"File Extension",
											"Configuration",
											ErrorStrings.ExtensionCannotStartWithPeriod));
						// The declaration's own validation runs even after an earlier check on it
						// failed, and only then is the declaration recorded for comparison with
						// later entries.
						results.AddRange(objectTypeDecl.Validate(operationContext));
						validExternalTypes.Add(objectTypeDecl);
					}
				}
			}

			return results;
		}
	}
}
