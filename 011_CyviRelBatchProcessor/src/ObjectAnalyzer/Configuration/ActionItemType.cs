using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    /// <summary>
    /// Indicates what should happen when this action item is chosen (block terminator)
    /// </summary>
    [Serializable]
    [DataContract]
    public enum ActionItemType
	{
		/// <summary>
		/// Does nothing (Drop)
		/// </summary>
		[JsonConfEditor(Label = "None")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		None,

		/// <summary>
		/// Perform the rule prototyper "suggest metadata" function for the object under evaluation
		/// </summary>
		[JsonConfEditor(Label = "Suggest Metadata")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		SuggestMetadata,

        /// <summary>
        /// Returns the developer fields on the object as a string (used if the rule prototyper is invoked for debugging inside the AI Magic web page).
        /// </summary>
        /// <remarks>This should not be used in production as it requires the Rule Prototyper License.</remarks>
        [JsonConfEditor(Label = "Echo Developer Information.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        EchoDesignerInformation
    }
}
