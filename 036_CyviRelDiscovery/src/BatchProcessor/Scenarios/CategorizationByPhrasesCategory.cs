/*
 * Defines a category for categorization by phrases. When all of its phrase rules match, the
 * category designates a chosen item of a target value list. It adds to the shared enable and
 * language settings, names itself in the editor by its display title, and ties the value-list item
 * picker to TargetValueList through the class-level attribute. Only administrators may change its
 * settings.
 */
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = "displayTitle")]
    [MFValueList(RefMember =nameof(TargetValueList), Required =false, AllowEmpty = true)]
    public class CategorizationByPhrasesCategory : BaseCategory
    {
        [DataMember(Name = "displayTitle", IsRequired = false)]
        [JsonConfEditor(Label = "Display Title", DefaultValue = "", IsRequired = true, HelpText = "Informative display title used to make the configuration more readable.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
        public string DisplayTitle { get; set; } = "";

        /// <summary>
        /// No Name is given, so this is serialized under its member name.
        /// </summary>
        [DataMember(IsRequired = false)]
        [JsonConfEditor(Label = "Target Value List", IsRequired =true, HelpText = "The target category is a value list item selected from this value list. The target value list must be the same for all categories.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
        public MFIdentifier TargetValueList { get; set; } = new MFIdentifier();

        /// <summary>
        /// The item is picked from the list that TargetValueList refers to. The picker allows it to
        /// stay empty.
        /// </summary>
        [DataMember(Name = "valueListItem", IsRequired =false)]
        [MFValueListItem(AllowEmpty =true)]
        [JsonConfEditor(Label = "Target Category Value", IsRequired =true, HelpText = "The target category value is selected from the target value list.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
        public MFIdentifier ValueListItem { get; set; } = new MFIdentifier();

        /// <summary>
        /// Starts as an empty list rather than null, so code can enumerate it without a null check.
        /// </summary>
        [DataMember(Name = "phraseRules", IsRequired = false)]
        [JsonConfEditor(Label = "Rules for Finding Phrases", ChildName = "Phrase Rule", HelpText = "Specify the rule(s) which designate this target category. The category is set only when all the specified rules are satisfied.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
        public List<CategorizationByPhrasesPhraseRule> PhraseRules { get; set; } = new List<CategorizationByPhrasesPhraseRule>();
    }
}
