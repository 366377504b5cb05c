/*
 * Defines the stored shape of one batch action and of its term-to-property mappings. Each member
 * is a data-contract member whose serialized name is given in its DataMember attribute, and none
 * of them is required. The JsonConfEditor attributes supply editor labels, defaults, help text and
 * ShowWhen conditions. Every member carries a Security attribute with ChangeBy set to SystemAdmin.
 */
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer
{
	/// <summary>
	/// Serializable and DataContract mark the class for serialization, and PreviewableTextEditor
	/// points NameMember at the serialized member named title.
	/// </summary>
	[Serializable]
	[DataContract]
	[PreviewableTextEditor(NameMember = "title")]
    public class BatchAction
	{
		[DataMember(Name = "title", IsRequired = false)]
		[JsonConfEditor(Label = "Title", HelpText = "Informative title for this batch action. Used simply to provide titles for different batch actions.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public string Title { get; set; }

		/// <summary>
		/// Holds a term name. The editor help text defines an empty value as applying the action to
		/// every accessed object, so an empty value is a meaningful setting rather than missing
		/// configuration.
		/// </summary>
		[DataMember(Name = "precondition", IsRequired = false)]
		[JsonConfEditor(Label = "Action Precondition Term", HelpText = "Specify the metadata suggestion (term name) that needs to be set (and true, if Boolean), in order this action to be completed. If this setting is empty, then this action is completed for all accessed objects.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public string Precondition { get; set; }

		[DataMember(Name = "type", IsRequired = false)]
		[JsonConfEditor(Label = "Action Type", DefaultValue = BatchActionType.None)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public BatchActionType Type { get; set; }

		/// <summary>
		/// ShowWhen shows this member only while the sibling type value is SetMetadata, and the
		/// editor default is DoNotSetMetadata.
		/// </summary>
		[DataMember(Name = "dealWithMultipleValues", IsRequired = false)]
		[JsonConfEditor(Label = "When Multiple Suggestions", DefaultValue = DealWithMultipleValuesType.DoNotSetMetadata, ShowWhen = ".parent._children{ .key == 'type' && .value == 'SetMetadata' }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public DealWithMultipleValuesType DealWithMultipleValues { get; set; }

		[DataMember(Name = "description", IsRequired = false)]
		[JsonConfEditor(Label = "Description", HelpText = "Optional and informal, human-understandable description.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public string Description { get; set; }

		/// <summary>
		/// Shown in the editor only while the sibling type value is WRITE_LOG, as is
		/// ClearLogWhenRestarted below.
		/// </summary>
		[DataMember(Name = "logFilename", IsRequired = false)]
		[JsonConfEditor(Label = "Log File Path and Filename", ShowWhen = ".parent._children{ .key == 'type' && .value == 'WRITE_LOG' }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public string LogFilename { get; set; }

		[DataMember(Name = "clearLogWhenRestarted", IsRequired = false)]
		[JsonConfEditor(Label = "Clear Log When Crawling is Restarted", DefaultValue = true, ShowWhen = ".parent._children{ .key == 'type' && .value == 'WRITE_LOG' }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public bool ClearLogWhenRestarted { get; set; }

		/// <summary>
		/// The initializer makes a newly constructed action enabled, which agrees with the editor
		/// default of true.
		/// </summary>
		[DataMember(Name = "enabled", IsRequired = false)]
		[JsonConfEditor(Label = "Enabled", DefaultValue = true)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public bool Enabled { get; set; } = true;

		/// <summary>
		/// A newly constructed action starts with an empty list rather than null, so code can
		/// enumerate it without a null check. It is shown only for SetMetadata actions.
		/// </summary>
		[DataMember(Name = "propertyValueMappings", IsRequired = false)]
		[JsonConfEditor(Label = "Property Value Mappings", HelpText = "For those metadata suggestions that should be set automatically, provide mapping from the metadata suggestion (term) to the object property value (according to vault metadata structure).", ShowWhen = ".parent._children{ .key == 'type' && .value == 'SetMetadata' }")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public List<Mapping> PropertyValueMappings { get; set; } = new List<Mapping>();
	}

	/// <summary>
	/// Pairs one suggestion term with a vault property reference; MFPropertyDef declares that
	/// reference as not required and allowed to be empty.
	/// </summary>
	[Serializable]
	[DataContract]
	public class Mapping
	{
		[DataMember(Name = "suggestionMappingTerm", IsRequired = false)]
		[JsonConfEditor(Label = "Term")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public string SuggestionMappingTerm { get; set; }

		[DataMember(Name = "mFProperty", IsRequired = false)]
		[MFPropertyDef(Required = false, AllowEmpty = true)]
		[JsonConfEditor(Label = "M-Files Property")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public MFIdentifier MfProperty { get; set; }
	}
}
