/*
 * Describes the settings of the phrase-based categorization scenario: a list of categories, each
 * tied to value list values and phrase rules, and the property that receives the matched category.
 * Every member can only be changed by a SystemAdmin, and the list and identifier start as empty
 * instances rather than null.
 */
using SolviVio.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
	/// <summary>
	/// Not marked Serializable, unlike the other scenario configurations; only DataContract
	/// serialization applies.
	/// </summary>
	[DataContract]
	public class CategorizationByPhrasesScenarioConfiguration
	{

		/// <summary>
		/// Hidden in the editor; with IsRequired false, a configuration without this key
		/// deserializes with false.
		/// </summary>
		[DataMember(Name = "overwriteExistingProperty", IsRequired = false)]
		[JsonConfEditor(
			Label = "Overwrite Existing Values",
			DefaultValue = false,
			Hidden = true,
			HelpText = @"Do not use, needs to be removed, does nothing."
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public bool OverwriteExistingProperty { get; set; } = false;
		
		/// <summary>
		/// Categories.
		/// </summary>
		[DataMember(Name = "categories", IsRequired = false)]
		[JsonConfEditor(
			Label = "Categories",
			ChildName = "Category",
			HelpText = @"Specify the target categories and the associated rules for finding phrases.
The target categories are specified by individual value list values. All these values must be selected from the same value list.
Each category is then associated with one or more rules for finding phrases.Each rule consists of either literal or regular expression matching."
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public List<CategorizationByPhrasesCategory> Categories { get; set; } = new List<CategorizationByPhrasesCategory>();

		/// <summary>
		/// Target property ID.
		/// </summary>
		[DataMember(Name = "targetPropertyId", IsRequired = false)]
		[MFPropertyDef(
			Required = false,
			AllowEmpty = true
		)]
		[JsonConfEditor(
			Label = "Target Property",
			HelpText = "Specify the property to be set automatically, which accepts the category specified for the rules."
		)]
		[Security(
			ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
		)]
		public MFIdentifier TargetPropertyId { get; set; } = new MFIdentifier();
	}
}
