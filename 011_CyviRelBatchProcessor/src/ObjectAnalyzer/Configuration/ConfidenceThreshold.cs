using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    /// <summary>
    /// What confidence threshold the rule processor uses when suggesting metadata to a property/class.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum ConfidenceThreshold
    {
        
        /// <summary>
        /// Suggest all results, even those with no confidence.
        /// </summary>
        [JsonConfEditor(Label = "Accept all suggestions")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        AcceptAnyConfidence = 0,

        /// <summary>
        /// Moderate confidence or better
        /// </summary>
        [JsonConfEditor(Label = "Moderate (75% or higher)")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        AcceptModerateOrHigherConfidence = 1,

        /// <summary>
        /// High confidence or better
        /// </summary>
        [JsonConfEditor(Label = "High (85% or higher)")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        AcceptOnlyHighConfidence = 2,

        /// <summary>
        /// Fact confidence or better
        /// </summary>
        [JsonConfEditor(Label = "Very high (95% or higher)")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        AcceptOnlyFactConfidence = 3,
    }
}
