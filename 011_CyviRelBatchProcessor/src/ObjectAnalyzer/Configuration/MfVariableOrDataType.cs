using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    /// <summary>
    /// Indicates the data type for the ActionValue and its display labels
    /// </summary>
    [Serializable]
    [DataContract]
    public enum MfVariableOrDataType
    {
        /// <summary>
        /// Is Set to an empty value
        /// </summary>
        [JsonConfEditor(Label = "No Value")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        StaticEmpty,

        /// <summary>
        /// Is Set to a bool value
        /// </summary>
        [JsonConfEditor(Label = "Boolean Value")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        StaticBooleanValue,

        /// <summary>
        /// Is Set to a date value
        /// </summary>
        [JsonConfEditor(Label = "Date Value")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        StaticDateValue,

        /// <summary>
        /// Is Set to an integer value
        /// </summary>
        [JsonConfEditor(Label = "Integer Value")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        StaticIntegerValue,
        
        /// <summary>
        /// Is Set to a real value
        /// </summary>
        [JsonConfEditor(Label = "Real Value")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        StaticRealValue,

        /// <summary>
        /// Is Set to a text value
        /// </summary>
        [JsonConfEditor(Label = "Text Value")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        StaticTextValue,

        /// <summary>
        /// Is Set to an unspecified value list value(s) value
        /// </summary>
        [JsonConfEditor(Label = "Value List Value(s)")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        StaticValueListValues,

        /// <summary>
        /// Is set to the value of another variable
        /// </summary>
        [JsonConfEditor(Label = "Value of Existing Variable")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        ValuesOfExistingVariable,
    }
}
