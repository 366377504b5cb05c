/*
 * Holds one configured action of an analysis step as a serializable settings node. Type selects
 * the kind of action, and MetadataTerm, MetadataValue and MetadataValueConfidence appear in the
 * editor only while Type is SuggestMetadata. The editor labels each action in its preview by the
 * metadataTerm member.
 */
using System;
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    [DataContract]
    [Serializable]
    [PreviewableTextEditor(NameMember = "metadataTerm")]
    public class Action
    {
        /// <summary>
        /// No initializer, so a new instance holds the enum's zero value, while the editor proposes
        /// None.
        /// </summary>
        [DataMember(Name = "type", IsRequired = false)]
        [JsonConfEditor(Label = "Action Type", DefaultValue = ActionItemType.None)]
        public ActionItemType Type { get; set; }
            
        /// <summary>
        /// Hidden in the editor, yet it is still the member whose text labels the action in the
        /// editor's preview.
        /// </summary>
        [DataMember(Name="metadataTerm", IsRequired=false)]
        [JsonConfEditor(Label = "Term", Hidden = true, HelpText = "External name for the metadata term suggested. Note that in order to emit metadata as interactive intellgence service, these terms must be mapped onto vault metadata structure in the General Settings.", ShowWhen = ".parent._children{ .key == 'type' && .value == 'SuggestMetadata' }")]
        public string MetadataTerm { get; set; }
        
        /// <summary>
        /// Optional and informal, human-understandable description, such as a design note for Admin use.
        /// </summary>
        [DataMember(Name="description", IsRequired=false)]
        [JsonConfEditor(Label = "Description", HelpText = "Optional and informal, human-understandable description, such as a design note for Admin use.")]
        public string Description { get; set; }

        /// <summary>
        /// Starts as an empty VariableValue, so a new action holds a value object with nothing in
        /// it rather than null.
        /// </summary>
        [DataMember(Name="metadataValue", IsRequired=false)]
        [JsonConfEditor(Label = "Value", HelpText = "Values of the suggested metadata. Note that a variable may have zero, one, or more values.", ShowWhen = ".parent._children{ .key == 'type' && .value == 'SuggestMetadata' }")]
        public VariableValue MetadataValue { get; set; } = new VariableValue();
        
        /// <summary>
        /// The initializer matches the editor default, so code and editor both start at
        /// ModerateConfidence.
        /// </summary>
        [DataMember(Name="metadataFixedValueConfidence", IsRequired=false)]
        [JsonConfEditor(Label = "Set Confidence", DefaultValue = AssertedConfidence.ModerateConfidence, HelpText = "The declared confidence for the suggested metadata.", ShowWhen = ".parent._children{ .key == 'type' && .value == 'SuggestMetadata' }")]
        public AssertedConfidence MetadataValueConfidence { get; set; } = AssertedConfidence.ModerateConfidence;       
    }
}
