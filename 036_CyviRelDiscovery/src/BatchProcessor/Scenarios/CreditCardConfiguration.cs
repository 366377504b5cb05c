/*
 * Holds the admin-editable settings for reporting credit card numbers: an on/off switch, the
 * evidence label to assert and a description. Keys come from the DataMember names, editor
 * behaviour from JsonConfEditor, and only admins may change the values.
 */
using System;
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    
    [Serializable]
    [DataContract]
    [JsonConfEditor]
    public class CreditCardConfiguration
    {

        /// <summary>
        /// Starts enabled, because the editor default and the property initializer both give true,
        /// unlike the bank account switch.
        /// </summary>
        [DataMember(Name = "enabled")]
        [JsonConfEditor(
            Label = "Enabled",
            DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public bool Enabled { get; set; } = true;


        [DataMember(Name = "evidenceLabel")]
        [JsonConfEditor(
            Label = "Label of Found PII Data",
            DefaultValue = "CREDIT",
            Hidden = true,
            HelpText = "Specifies the label to be asserted if the object is considered to include a credit card number.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public string EvidenceLabel { get; set; } = "CREDIT";


        /// <summary>
        /// Visible in the editor while the label above is hidden, so admins can reword the
        /// description but normally keep the label.
        /// </summary>
        [DataMember(Name = "evidenceDescription")]
        [JsonConfEditor(
            Label = "Description for Found PII",
            DefaultValue = "At least one credit card number was found.",
            Hidden = false,
            HelpText = "Specifies a descriptive phrase when PII is found.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public string Description { get; set; } = "At least one credit card number was found.";
    }
}
