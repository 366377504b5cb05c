/*
 * Holds one configured action of an analysis item as a serializable data contract, along with the
 * editor metadata that shapes how an administrator edits it. The type selects the kind of action.
 * Term, value and confidence appear in the editor only when the type is SuggestMetadata, while the
 * description is always shown. The editor names each list entry by its metadataTerm value, and
 * every member may be changed only by a privileged user.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using CyviRel.BatchProcessor.Components;
using SolviVio.Configuration;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    [Serializable]
    [DataContract, PreviewableTextEditor(NameMember = "metadataTerm")]
    public class Action
    {
        #region Default Values

        /// <summary>
        /// The property initializer and the editor's DefaultValue both use this default, so a new
        /// entry starts as None and shows none of the suggestion fields.
        /// </summary>
        public const ActionItemType DefaultType = ActionItemType.None;

        #endregion

        #region Design Time
        [DataMember(Name = "type", IsRequired = false), JsonConfEditor(Label = "Action Type",
             DefaultValue = DefaultType),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public ActionItemType Type { get; set; } = DefaultType;
        /// <summary>
        /// The ShowWhen expression is built with nameof, so it compares the sibling "type" key with
        /// the literal text "SuggestMetadata". Renaming that enum member changes the text this
        /// condition matches.
        /// </summary>
        [DataMember(Name = "metadataTerm", IsRequired = false), JsonConfEditor(Label = "Term",
             HelpText = "External name for the metadata term suggested. Note that in order to emit metadata as interactive intelligence service, these terms must be mapped onto vault metadata structure in the General Settings.",
             ShowWhen = ".parent._children{ .key == 'type' && .value == '" + nameof(ActionItemType.SuggestMetadata) + "' }"),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public string MetadataTerm { get; set; }
        [DataMember(Name = "description", IsRequired = false), JsonConfEditor(Label = "Description",
             HelpText = "Optional and informal, human-understandable description, such as a design note for Admin use."),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public string Description { get; set; }

        /// <summary>
        /// A newly constructed Action starts with an empty VariableValue rather than null. The
        /// value may hold zero, one or several values.
        /// </summary>
        [DataMember(Name = "metadataValue", IsRequired = false),
         JsonConfEditor(
             Label = "Value",
             ShowWhen = ".parent._children{ .key == 'type' && .value == '" + nameof(ActionItemType.SuggestMetadata) + "' }",
             HelpText = "Values of the suggested metadata. Note that a variable may have zero, one, or more values."),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public VariableValue MetadataValue { set; get; } = new VariableValue();

        /// <summary>
        /// The JSON key "metadataFixedValueConfidence" differs from the property name, and
        /// serialized configuration uses the key. The property can therefore be renamed without
        /// effect, but changing the key is not harmless. Both the editor default and the
        /// initializer are ModerateConfidence.
        /// </summary>
        [DataMember(Name = "metadataFixedValueConfidence", IsRequired = false),
         JsonConfEditor(Label = "Set Confidence",
             DefaultValue = AssertedConfidence.ModerateConfidence,
             ShowWhen = ".parent._children{ .key == 'type' && .value == '" + nameof(ActionItemType.SuggestMetadata) + "' }",
             HelpText = "The declared confidence for the suggested metadata."),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public AssertedConfidence MetadataValueConfidence { set; get; } = AssertedConfidence.ModerateConfidence;

        #endregion


    }
}
