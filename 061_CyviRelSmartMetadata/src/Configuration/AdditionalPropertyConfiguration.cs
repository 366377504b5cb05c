using SolviVio.Configuration;
using SolviVio.Configuration.DynamicList;
using System.Collections.Generic;
using System.Runtime.Serialization;
using static SolviVio.Configuration.SecurityAttribute;

namespace CyviRel.SmartMetadata.Configuration
{
    /// <summary>
    /// Configuration of model training and prediction for a particular property
    /// </summary>
    [DataContract]
    [JsonConfEditor(
        NameMember = "property",
        UseNonPublicMembers = true)]

    public class AdditionalPropertyConfiguration
    {
        /// <summary>
        /// The property whose values are to be predicted
        /// </summary>
        [DataMember(Name = "property"), MFPropertyDef()]
        [JsonConfEditor(
            Label = "Property",
            HelpText = "Define the property for which to specify additional configuration.",
            TypeEditor = "options",
            IsRequired = true)]
        [Security(ChangeBy = UserLevel.Administrator)]
        [DynamicListSubscriber(ListName = "declaration_suggestionProps")]
        public MFIdentifier Property { get; set; }

        /// <summary>
        /// Regular expression used to identify potential metadata values in file contents, where "Property" is a text or multi-line text.
        /// Use a named group "value" that indicates which portion of the matched text holds the potential values.
        /// </summary>
        [DataMember(Name = "pattern")]
        [TextEditor(
            Label = "Regular Expression",
            IsRequired = false,
            HelpText = "Defines a pattern which can be used to identify potential metadata values. "+
            "You must specify a capturing group named \"value\" in order to identify which part of the regular "+
            "expression is used as the potential metadata value.",
            ShowWhen = ".parent._children{ .key === 'property' && ( .options.selectedOption.data.MFPropertyDefReference.propDef.dataType === 1 "+
            "|| .options.selectedOption.data.MFPropertyDefReference.propDef.dataType === 9 || .options.selectedOption.data.MFPropertyDefReference.propDef.dataType === 10 ) }")]
        [Security(ChangeBy = UserLevel.Administrator)]
        public string Pattern { get; set; }

        /// <summary>
        /// Custom classifier configuration that will be merged with the default classifier configuration.
        /// </summary>
        [DataMember(Name = "classifierConfiguration")]
        [JsonConfEditor(
            Label = "Classifier Configuration",
            HelpText = "The configuration to use for classification.  Overrides default classifier configuration settings.",
            Hidden = true,
            ShowWhen = ".parent._children{.key == 'classifierConfiguration' && ( .value || .value === '' ||.value === false || .value === 0 || .value.length === 0 ) }",
            IsRequired = false)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public ClassifierConfiguration ClassifierConfiguration { get; set; }

        /// <summary>
        /// Defines whether or not to use existing value list items as potential predicted metadata values.
        /// </summary>
        [DataMember(Name = "matchOnExistingValueListItems")]
        [JsonConfEditor(
            Label = "Match on Existing Value List Items",
            IsRequired = false,
            DefaultValue = true,
            HelpText = "If this is set to \"Yes\", existing value list items discovered in file contents are used as potential metadata values.",
            ShowWhen = ".parent._children{ .key == 'property' && ( .options.selectedOption.data.MFPropertyDefReference.propDef.dataType === 9 "+
            "|| .options.selectedOption.data.MFPropertyDefReference.propDef.dataType === 10 ) }")]
        [Security(ChangeBy = UserLevel.Administrator)]
        public bool MatchOnExistingValueListItems { get; set; } = true;

        /// <summary>
        /// Defines the class restrictions of documents to be considered for training and prediction of a particular property.
        /// </summary>
        /// <remarks>
        /// The restrictions listed are the only classes which are considered when learning and predicting metadata values for a particular property.
        /// All other classes are treated as ignored.
        /// </remarks>
        [DataMember(Name = "classRestrictions"), MFValueListItem(Required = false, AllowEmpty = true)]
        [JsonConfEditor(Label = "Class Restrictions", ChildName = "Class", HelpText = "If you specify class restrictions, training for this property is limited to the specified classes.",
            Hidden = false, IsRequired = false, Options = 
            "{ \"filterReferencePath\": \".parent.parent.parent._children{.key === 'classProperty' }\" }")]
        [Security(ChangeBy = UserLevel.Administrator)]
        public List<MFIdentifier> ClassRestrictions { get; set; } = new List<MFIdentifier>();
    }
}
