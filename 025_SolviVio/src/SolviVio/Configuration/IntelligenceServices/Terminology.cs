using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MFilesAPI;
using Newtonsoft.Json;
using SolviVio.Configuration.JsonAdaptor;

namespace SolviVio.Configuration.IntelligenceServices
{
    /// <summary>
    /// A single term
    /// </summary>
	[Serializable]
	[DataContract]
	[JsonConfEditor(ExtendsEditor = "Term", NameMember = "term")]
	[Obsolete("Moved to CyviRel.Extensibility.Framework.dll. This class will be removed.")]
    public class ProviderTerm
    {
		/// <summary>
		/// Term constructor
		/// </summary>
		public ProviderTerm()
		{
			// Mode is set explicitly to NotMapped so a freshly constructed term matches the
			// editor's declared DefaultValue for "mode". Because the member has EmitDefaultValue =
			// false, a term whose mode is the enum default is written without a "mode" key at all.
			this.Mode = TermMode.NotMapped;
		}
        /// <summary>
        /// The term
        /// </summary>
        [DataMember(Order = 1, Name="term", EmitDefaultValue = false )]
		[TermOptionsEditor(Label = "Term", IsRequired = true)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public string Term { get; set; }
		/// <summary>
		/// The mode towards M-Files - see <see cref="TermMode"/> for options
		/// </summary>
		[DataMember(Order = 2, Name = "mode", EmitDefaultValue = false)]
		[JsonConfEditor(Label = "Mode", Hidden = true, ShowWhen = ".parent._children{.key == 'term' && .value != '' || .filterSet == true }", DefaultValue = nameof(TermMode.NotMapped))]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public TermMode Mode { get; set; }
		/// <summary>
		/// Object Type or value list when mode is <see cref="TermMode.AnyPropertyMode"/>
		/// </summary>
		[DataMember(Order = 3, Name = "type", EmitDefaultValue = false)]
		[MFValueList(AllowEmpty = true, AllowObjTypes = true )]
		[JsonConfEditor(Label = "Object Type or Value List", TypeEditor = "MFTypeReference", Hidden = true, ShowWhen = ".parent._children{.key == 'mode' && .value == 'AnyPropertyMode' }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public MFIdentifier Type { get; set; }
		/// <summary>
		/// Property definition when mode is <see cref="TermMode.SpecificPropertyMode"/>
		/// </summary>
		[DataMember(Order = 4, Name = "property", EmitDefaultValue = false)]
		[MFPropertyDef(AllowEmpty = true)]
		[JsonConfEditor(Label = "Property", TypeEditor = "MFPropertyDefReference", Hidden = true, ShowWhen = ".parent._children{.key == 'mode' && .value == 'SpecificPropertyMode' }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public MFIdentifier Property { get; set; }
		/// <summary>
		/// Mapping instance terms such as specific value list items or object types to specific values.
		/// </summary>
		[DataMember(Order = 5, Name = "instanceTerms" , EmitDefaultValue = false)]
		[ValueSetter(Label = "Value Mappings", PropertyDefReferencePath = "", Hidden = true, ShowWhen = ".parent._children{.key == 'instanceTerms' && .forceHidden == false }.parent._children{.key == 'term' && .term.hasInstanceTerms == true && .filterSet == true }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public TermMap[] InstanceTerms { get; set; }
    }

	/// <summary>
	/// A subterm map. Not supported in Entities.
	/// </summary>
	[Serializable]
	[DataContract]
	[JsonConfEditor(ExtendsEditor = "SubTermMap", NameMember = "termValue")]
	[Obsolete("Moved to CyviRel.Extensibility.Framework.dll. This class will be removed.")]
	public class SubTermMap
	{
		/// <summary>
		/// The term value (as a string). This could be anything you can come up within the domain so free-form text.
		/// </summary>
		[DataMember(Order = 1, Name = "termValue", EmitDefaultValue = false)]
		[TermOptionsEditor( Label = "Term Value", IsRequired = true)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public string TermValue { get; set; }
		/// <summary>
		/// What the service term is mapped to. In the simplest case it could just be a TypedValue.
		/// However, it could also be an expression or anything that lets you drill down, for example, to a specific value of a specific list item.
		/// </summary>
		[DataMember(Order = 2, Name = "mfValue", EmitDefaultValue = false)]
		[JsonConfEditor( Label = "Value", IsRequired = true)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public TypedValueJA MFValue { get; set; }
		/// <summary>
		/// Subsective subterms which can be added to a term value. Creates a hierarchical / nested taxonomy.
		/// </summary>
		[DataMember(Order = 3, Name = "subTerms", EmitDefaultValue = false)]
		[JsonConfEditor(Label = "Subterms", Hidden = true, ShowWhen = ".parent._children{.key == 'termValue' && .term.hasSubTerms == true }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public SubTermMap[] SubTerms { get; set; }
	}

	/// <summary>
	/// A term map including subterms. Not supported in Entities.
	/// </summary>
	[Serializable]
	[DataContract]
	[JsonConfEditor(ExtendsEditor = "TermMap", NameMember = "termValue")]
	[Obsolete("Moved to CyviRel.Extensibility.Framework.dll. This class will be removed.")]
	public class TermMap
	{
		/// <summary>
		/// The term value (as a string). This could be anything you can come up within the domain so free-form text.
		/// </summary>
		[DataMember(Order = 1, Name = "termValue", EmitDefaultValue = false)]
		[TermOptionsEditor( Label = "Term Value", IsRequired = true)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public string TermValue { get; set; }
		/// <summary>
		/// What the service term is mapped to.
		/// </summary>
		[DataMember(Order = 2, Name = "mfValue", EmitDefaultValue = false)]
		[JsonConfEditor( Label = "Value", IsRequired = true)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public TypedValueJA MFValue { get; set; }
		/// <summary>
		/// Instance terms - the same kind of mappings as subterms but for lower level taxonomy - for example metadata values from M-Files,
		/// which can be then under a group of terms.
		/// Wort noting that the recommended method for achieving this is to
		/// use the three-level option for the <see cref="ProviderTerm.Mode"/> - for instance <see cref="TermMode.AnyPropertyMode"/>.
		/// </summary>
		[DataMember(Order = 3, Name = "instanceTerms", EmitDefaultValue = false)]
		[JsonConfEditor(Label = "Value Mappings", Hidden = true, ShowWhen = ".parent._children{.key == 'termValue' && .term.hasInstanceTerms == true }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public TermMap[] InstanceTerms { get; set; }
		/// <summary>
		/// Subsective subterms which can be added to a term value. Creates a hierarchical / nested taxonomy.
		/// </summary>
		[DataMember(Order = 4, Name = "subTerms", EmitDefaultValue = false)]
		[JsonConfEditor(Label = "Subterms", Hidden = true, ShowWhen = ".parent._children{.key == 'termValue' && .term.hasSubTerms == true }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		public SubTermMap[] SubTerms { get; set; }
	}
}
