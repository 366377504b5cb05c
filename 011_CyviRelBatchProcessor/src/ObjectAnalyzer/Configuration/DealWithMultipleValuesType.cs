using SolviVio.Configuration;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    /// <summary>
    /// This enum describes how the rule processor will deal with multiple values either being present, in the rule output or being suggested.  
    /// The two scenarios are covered below:
    ///
    /// In Rule Processor Output:
    /// If we are analysing documents by a custom sql script, and the batch uses OverwriteValues = true; (i.e) we are setting all of the properties, not just those that
    /// are not already set.    (Note that if OverwriteValues = false then all of these settings are the same).
    ///     The rule processor produces multiple output values such as for instance a multi-select value list with two or more values.
    ///         ○ If we are not going to overwrite existing values - then if the required value is the same as it already exists then we don’t take any action.
    ///         ○ we have each of the options below:
    ///             ■ This enum value indicates that we pick a random single value from the rule processor output - that is (so we just take one single value and use that).
    ///             ■ We leave them all together and apply the full set of output values (so set 2,3,4,6).
    ///             ■ Same as above, but if duplicate values are present then remove the duplicate values (so: set 2,3,4,6 - yeah - as dictated by the selected enum).
    ///             ■ If the rule processor has multiple values suggested, then we just skip the property - that is we don’t apply any values.
    ///             
    /// In Object before the rule processor is run
    /// If we are analysing documents by a custom sql script, and the batch uses metadata rule DataType = OverwriteValue; (i.e) we are setting all of the properties, not just those that are not already set.
    ///    The rule processor is run, and the rule processor output has AT MOST one value (good).
    ///    The current object (before the rule processor made its suggestions) already has more than one value in the multi-select lookup field.  
    ///    Below are the options we have for dealing with multi-valued:
    ///         ○ This option is meaningless since we will not be allowed to have multiple existing values -and- we already have checked the rule processor output has exactly one value.
    ///         ○ This option will apply the existing field values plus the single RP result.
    ///         ○ This option will just always use the single RP result value.
    ///         ○ We always skip the property since the object has multiple values set.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum DealWithMultipleValuesType
    {
        /// <summary>
        /// Do not set the metadata property at all, even if the object does not have the property value set.
        /// </summary>
        [JsonConfEditor(Label = "Do Not Set Metadata")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        DoNotSetMetadata = 0,

        /// <summary>
        /// Sets a single value on the M-Files metadata based on the highest confidence (if more than one match has the same confidence, then use
        /// updates from the first of them).
        /// </summary>
        [JsonConfEditor(Label = "Use Some Value with the Highest Confidence")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        SetOnlyOneWithHighestConfidence = 1,


        /// <summary>
        /// All non-duplicates are stored in the metadata, and duplicates are stored multiple times.
        /// </summary>
        [JsonConfEditor(Label = "Set All Values When Applicable (With Duplicates)")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        SetAllValuesWhenApplicableWithDuplicates = 2,


        /// <summary>
        /// All non-duplicates are stored in the metadata, and duplicates are suppressed (i.e. only stored once).
        /// </summary>
        [JsonConfEditor(Label = "Set All Values When Applicable (Without Duplicates)")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        SetAllValuesWhenApplicableWithoutDuplicates = 3
    }
}
