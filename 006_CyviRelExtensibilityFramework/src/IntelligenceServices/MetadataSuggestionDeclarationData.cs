/*
 * Declares one metadata suggestion entry: its term, mode, optional object type or value list,
 * optional property, value mappings and advanced settings. Editor attributes show the type field
 * only in AnyPropertyMode and the property field only in SpecificPropertyMode. DynamicListMember
 * adds the term, type and property values to the three lists named on DynamicListRoot. The
 * overrides expose identifiers as nullable IDs and copy the mapping list on each read.
 * IntelligenceServiceDeclarationData.RunCustomValidation relies on those IDs being null whenever
 * the selection that the mode needs is missing.
 */
namespace CyviRel.Extensibility.Framework.IntelligenceServices
{
    using CyviRel.Extensibility.Applications;
	using CyviRel.Extensibility.Framework.Terminologies;
	using CyviRel.Extensibility.IntelligenceServices;
	using CyviRel.Extensibility.Terminologies;
    using SolviVio;
    using SolviVio.Configuration;
    using SolviVio.Configuration.DynamicList;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Security.Permissions;
    using TermModeData = CyviRel.Extensibility.Terminologies.TermMode;
    using SecurityAttribute = SolviVio.Configuration.SecurityAttribute;

    /// <summary>
    /// The declaration containing the MFiles Object and File data validators/mappers and housekeeping.
    /// </summary>
	[System.Serializable]
    [DataContract]
    [JsonConfEditor(
        ExtendsEditor = "Term",
        NameMember = "term",
        UseNonPublicMembers = true)]
#pragma warning restore CS1591
	[DynamicListRoot(ListNames = new[]
	{
		"declaration_suggestionTerms",
		"declaration_suggestionTypes",
		"declaration_suggestionProps",
	})]
	internal sealed class MetadataSuggestionDeclarationData : MetadataSuggestionDeclaration
	{ 

        /// <summary>
        /// Property for term name.
        /// </summary>
        [DataMember(Name = "term", EmitDefaultValue = false, Order = 1)]
        [JsonConfEditor(Label = "Term", TypeEditor = "TermOptions", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DynamicListMember(ListName = "declaration_suggestionTerms")]
        internal string TermData { get; set; } = "";

        /// <inheritdoc />
        public override string Term => this.TermData;

        /// <summary>
        /// Property for mode operation.
        /// </summary>
        [DataMember(Name = "mode", EmitDefaultValue = false, Order = 2)]
        [JsonConfEditor(Label = "Mode", Hidden = true, ShowWhen = ".parent._children{.key == 'term' && .value != '' || .filterSet == true }", DefaultValue = "NotMapped")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal TermModeData ModeData { get; set; }

        /// <inheritdoc />
        public override TermMode Mode => this.ModeData;

		// Shown only when the mode is AnyPropertyMode. AllowEmpty means it may be left null, which
		// the validation then reports as an error for that mode.
		[DataMember(Name = "type", EmitDefaultValue = false, Order = 3)]
		[MFValueList(AllowEmpty = true, AllowObjTypes = true)]
        [JsonConfEditor(Label = "Object Type or Value List", TypeEditor = "MFTypeReference", Hidden = true, ShowWhen = ".parent._children{.key == 'mode' && .value == 'AnyPropertyMode' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DynamicListMember(ListName = "declaration_suggestionTypes")]
        internal MFIdentifier TypeData { get; set; }

		/// <inheritdoc />
		public override int? TypeId
		{
			// Converts the stored reference into the nullable ID that validation and consumers
			// check.
			get
			{
				// A reference that is missing or that no longer resolves both give null, so a
				// deleted value list is treated the same as none selected.
				if (MFIdentifier.IsNullOrUnresolved(this.TypeData))
					return null;
				// Only a resolved reference reaches this point, so the returned ID always names an
				// existing type.
				return this.TypeData.ID;
			}
		}

		// Shown only when the mode is SpecificPropertyMode, and it may be left empty just like the
		// type field.
		[DataMember(Name = "property", EmitDefaultValue = false, Order = 4)]
		[MFPropertyDef(AllowEmpty = true)]
        [JsonConfEditor(Label = "Property", TypeEditor = "MFPropertyDefReference", Hidden = true, ShowWhen = ".parent._children{.key == 'mode' && .value == 'SpecificPropertyMode' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DynamicListMember(ListName = "declaration_suggestionProps")]
        internal MFIdentifier PropertyData { get; set; }

		/// <inheritdoc />
		public override int? PropertyDefId
		{
			// Mirrors TypeId for the property reference, so the null result is what marks a
			// missing property in validation.
			get
			{
				// Both a missing property reference and an unresolved one give null.
				if (MFIdentifier.IsNullOrUnresolved(this.PropertyData))
					return null;
				// Returns the resolved property definition's ID.
				return this.PropertyData.ID;
			}
		}

		/// <summary>
		/// The term mappings.
		/// </summary>
		[DataMember(Name = "instanceTerms", EmitDefaultValue = false, Order = 5)]
		[ValueSetter(Label = "Value Mappings", PropertyDefReferencePath = "", Hidden = true, ShowWhen = ".parent._children{.key == 'instanceTerms' && .forceHidden == false }.parent._children{.key == 'term' && .term.hasInstanceTerms == true && .filterSet == true }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal List<TermMapData> InstanceTermsData { get; set; } = new List<TermMapData>();

		/// <inheritdoc />
		public override  IEnumerable<TermMap> InstanceTerms => new List<TermMap>(InstanceTermsData);

		/// <summary>
		/// Advanced settings for the property detector.
		/// </summary>
		[DataMember(Name = "advancedSettings", IsRequired = false, Order = 10)]
		[JsonConfEditor(Label = "Advanced Settings")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		internal MetadataSuggestionAdvancedDeclarationData AdvancedSettingsData { get; set; } = new MetadataSuggestionAdvancedDeclarationData();

		/// <inheritdoc />
		public override MetadataSuggestionAdvancedDeclaration AdvancedSettings => this.AdvancedSettingsData;
	}
}
