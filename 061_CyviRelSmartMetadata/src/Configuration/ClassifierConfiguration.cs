using SolviVio.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;
using static SolviVio.Configuration.SecurityAttribute;

namespace CyviRel.SmartMetadata.Configuration
{
    /// <summary>
    /// Represents a set of configuration options passed to the classifier during classification
    /// </summary>
    [DataContract]
    [JsonConfEditor]
    public class ClassifierConfiguration
    {
        /// <summary>
        /// Number of folds to use when performing cross-validation
        /// </summary>
        [DataMember(Name = "crossValidationFolds")]
        [JsonConfIntegerEditor(Label = "Cross Validation Folds", HelpText = "Number of folds to use in n-fold cross-validation.", Min = 2, Max = 10, Hidden = false, IsRequired = false)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public int? CrossValidationFolds { get; set; }

        /// <summary>
        /// Determine the model specialization strategy. If true, language-specific models will be created as well as separate models for multi-lingual texts.
        /// For large datasets this will increase training and classification time, although it improves it's accuracy, when dealing with multi-lingual documents.
        /// </summary>
        [DataMember(Name = "createLanguageSpecificModels")]
        [JsonConfEditor(Label = "Create Language-Specific Models")]
        [Security(ChangeBy = UserLevel.Administrator)]
        public bool? CreateLanguageSpecificModels { get; set; }

        /// <summary>
        /// Minimum ratio of documents which can possibly have the positive class.  If set to 0, this value is ignored.
        /// </summary>
        [DataMember(Name = "minimumMappabilityRatio")]
        [JsonConfFloatEditor(Label = "Minimum Mappability Ratio", Max = 1.0, Hidden = false, IsRequired = false)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public double? MinimumMappabilityRatio { get; set; }

        /// <summary>
        /// Minimum number of training documents required to train this classifier.  If set to 0, this value is ignored.
        /// </summary>
        [DataMember(Name = "minimumTrainingDocuments")]
        [JsonConfIntegerEditor(Label = "Minimum Number of Training Documents", Hidden = false, IsRequired = false, Min = 1)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public int? MinimumTrainingDocuments { get; set; }

        /// <summary>
        /// Minimum number of training instances required to train this classifier.  If set to 0, this value is ignored.
        /// </summary>
        [DataMember(Name = "minimumTrainingInstances")]
        [JsonConfIntegerEditor(Label = "Minimum Number of Training Instances",  Hidden = false, IsRequired = false, Min = 2)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public int? MinimumTrainingInstances { get; set; }

        /// <summary>
        /// Minimum number of positive training instances required to train this classifier. If set to 0, this value is ignored.
        /// </summary>
        [DataMember(Name = "minimumPositiveInstances")]
        [JsonConfIntegerEditor(Label = "Minimum Number of Positive Training Instances", Hidden = false, IsRequired = false, Min = 1)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public int? MinimumPositiveInstances { get; set; }

        /// <summary>
        /// Maximum number of training documents used to train this classifier. If set to 0, this value is ignored.
        /// </summary>
        [DataMember(Name = "maximumTrainingDocuments")]
        [JsonConfIntegerEditor(Label = "Maximum Number of Training Documents", HelpText = "Set to any value less than or equal to 0 to indicate no maximum.", Hidden = false, IsRequired = false)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public int? MaximumTrainingDocuments { get; set; }

        /// <summary>
        /// Maximum number of training instances used to train this classifier. If set to 0, this value is ignored.
        /// </summary>
        [DataMember(Name = "maximumTrainingInstances")]
        [JsonConfIntegerEditor(Label = "Maximum Number of Training Instances", HelpText = "Set to any value less than or equal to 0 to indicate no maximum.", Hidden = false, IsRequired = false)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public int? MaximumTrainingInstances { get; set; }

        /// <summary>
        /// Maximum number of positive training instances used to train this classifier. If set to 0, this value is ignored.
        /// </summary>
        [DataMember(Name = "maximumPositiveInstances")]
        [JsonConfIntegerEditor(Label = "Maximum Number of Positive Training Instances", HelpText = "Set to any value less than or equal to 0 to indicate no maximum.", Hidden = false, IsRequired = false)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public int? MaximumPositiveInstances { get; set; }

        /// <summary>
        /// Maximum number of negative training instances used to train this classifier. If set to 0, this value is ignored.
        /// </summary>
        [DataMember(Name = "maximumNegativeInstances")]
        [JsonConfIntegerEditor(Label = "Maximum Number of Negative Training Instances", HelpText = "Set to any value less than or equal to 0 to indicate no maximum.", Hidden = false, IsRequired = false)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public int? MaximumNegativeInstances { get; set; }

        /// <summary>
        /// True if each document to be used for training must have at least one positive instance.
        /// </summary>
        [DataMember(Name = "requirePositiveInstancePerDocument")]
        [JsonConfEditor(Label = "Require Positive Instance per Document", HelpText = "True if each training document must have at least one positive instance.", Hidden = false, IsRequired = false)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public bool? RequirePositiveInstancePerDocument { get; set; }

        /// <summary>
        /// True if each document to be used for training must have at least one negative instance.
        /// </summary>
        [DataMember(Name = "requireNegativeInstancePerDocument")]
        [JsonConfEditor(Label = "Require Negative Instance per Document", HelpText = "True if each training document must have at least one negative instance.", Hidden = false, IsRequired = false)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public bool? RequireNegativeInstancePerDocument { get; set; }

        /// <summary>
        /// Rate of positive to negative samples to be used for one-class classification.
        /// </summary>
        [DataMember(Name = "ruleBasedPositiveNegativeRate")]
        [JsonConfIntegerEditor(Label = "Positive/Negative Multiplier for Automatic Suggestions", HelpText = "Rate of Positive to Negative Samples for one-class classification.", Hidden = false, IsRequired = false, Min = 10)]
        [Security(ChangeBy = UserLevel.Administrator)]
        public int? RuleBasedPositiveNegativeRate { get; set; }

        /// <summary>
        /// List of thresholds by which classifiers should be accepted. Any classifier that fails to satisfy any one of these requirements will not be stored for later use in classifications.
        /// All formatted reports for unsuccessfully trained classifiers will include information about which requirements were not met and the value of the missed test.
        /// </summary>
        [DataMember(Name = "validationRequirements")]
        [JsonConfEditor(Label = "Validation Requirements", ChildName = "Validation Requirement", Hidden = false, IsRequired = false, 
            Options = "{ \"childOptions\": { \"previewTemplate\": \"{0} {1}\", \"previewSources\": [\"._children{.key=='operation'}\",\"._children{.key=='value'}\"]} }")]
        [Security(ChangeBy = UserLevel.Administrator)]
        public List<ClassifierValidationRequirement> ValidationRequirements { get; set; }
    }
}
