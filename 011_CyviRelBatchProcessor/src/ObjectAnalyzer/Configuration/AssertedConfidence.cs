using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    /// <summary>
    /// Asserted confidence
    /// </summary>
    [Serializable]
    [DataContract]
    public enum AssertedConfidence
    {
        /// <summary>
        /// Low confidence
        /// </summary>
        [JsonConfEditor(Label = "Low Confidence")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        LowConfidence = 0,

        /// <summary>
        /// Moderate confidence
        /// </summary>
        [JsonConfEditor(Label = "Moderate Confidence")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        ModerateConfidence = 1,

        /// <summary>
        /// High confidence
        /// </summary>
        [JsonConfEditor(Label = "High Confidence")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        HighConfidence = 2,

        /// <summary>
        /// Fact confidence
        /// </summary>
        [JsonConfEditor(Label = "Fact Confidence")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        FactConfidence = 3,

        /// <summary>
        /// Referred variable confidence
        /// </summary>
        [JsonConfEditor(Label = "Referred Variable Confidence")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        UseRequestedVariableConfidence = 4,

    }
}
