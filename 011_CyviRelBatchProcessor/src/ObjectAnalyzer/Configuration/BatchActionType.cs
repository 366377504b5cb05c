using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    /// <summary>
    /// What happens to the individual rules once a match was done.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum BatchActionType
    {
        /// <summary>
        /// Does nothing (Drop)
        /// </summary>
        [JsonConfEditor(Label = "No Action")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        None = 0,

        /// <summary>
        /// Update the object metadata (note - this will only really set the metadata if the right buch options are set).
        /// </summary>
        [JsonConfEditor(Label = "Set Metadata")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        SetMetadata = 1,

        /// <summary>
        /// Returns the developer fields on the object as a string (used if the rule prototyper is invoked for debugging inside the AI Magic web page).
        /// </summary>
        /// <remarks>This should not be used in production as it requires the Rule Prototyper License.</remarks>
        [JsonConfEditor(Label = "Echo Developer Information")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        EchoDeveloperInformation = 2,
    }
}
