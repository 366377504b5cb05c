/*
 * Holds the admin-editable settings for reporting International Bank Account Numbers found in an
 * object: an on/off switch, the label asserted as evidence and the description that goes with it.
 * DataMember names fix the serialized keys, JsonConfEditor controls how each field appears in the
 * configuration editor, and Security limits changes to admins.
 */
using System;
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    [Serializable]
    [DataContract]
    [JsonConfEditor]
    public class BankAccountConfiguration
    {

        /// <summary>
        /// Off by default, both in the editor and in the property's implicit initial value, so a
        /// new instance starts disabled.
        /// </summary>
        [DataMember(Name = "enabled")]
        [JsonConfEditor(
            Label = "Enabled",
            DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public bool Enabled { get; set; }


        /// <summary>
        /// Hidden from the editor, so this label normally keeps its initial value while the
        /// description below stays editable.
        /// </summary>
        [DataMember(Name = "evidenceLabel")]
        [JsonConfEditor(
            Label = "Label of Found PII Data",
            DefaultValue = "IBAN",
            Hidden = true,
            HelpText = "Specifies the label to be asserted if the object is considered to include an IBAN bank account number.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public string EvidenceLabel { get; set; } = "IBAN";


        [DataMember(Name = "evidenceDescription")]
        [JsonConfEditor(
            Label = "Description for Found PII",
            DefaultValue = "At least one International Bank Account Number (IBAN) was found.",
            Hidden = false,
            HelpText = "Specifies a descriptive phrase when PII is found.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public string Description { get; set; } = "At least one International Bank Account Number (IBAN) was found.";
    }
}
