/*
 * Holds the admin settings for detecting national identification numbers: an on/off switch, the
 * asserted evidence label, a description, and the set of country codes to extract for. All fields
 * serialize under the DataMember names shown, and the editor ties the visibility of the country
 * list to the switch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    [Serializable]
    [DataContract]
    [JsonConfEditor]
    public class NinConfiguration
    {

        /// <summary>
        /// Starts enabled, because the editor default and the property initializer both give true.
        /// </summary>
        [DataMember(Name = "enabled")]
        [JsonConfEditor(
            Label = "Enabled",
            DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public bool Enabled { get; set; } = true;


        /// <summary>
        /// Hidden from the editor, so the label normally keeps its initial value.
        /// </summary>
        [DataMember(Name = "evidenceLabel")]
        [JsonConfEditor(
            Label = "Label of Found PII Data",
            DefaultValue = "NIN",
            Hidden = true,
            HelpText = "Specifies the label to be asserted if the object is considered to include national identification numbers for persons, or similar.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public string EvidenceLabel { get; set; } = "NIN";


        [DataMember(Name = "evidenceDescription")]
        [JsonConfEditor(
            Label = "Description for Found PII",
            DefaultValue = "At least one National Identification Number (NIN) was found.",
            Hidden = false,
            HelpText = "Specifies a descriptive phrase when PII is found.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public string Description { get; set; } = "At least one National Identification Number (NIN) was found.";


        /// <summary>
        /// Country codes compare without regard to case, so adding "se" when "SE" is present leaves
        /// a single entry, and Contains("Se") is true. The editor hides the list while the enabled
        /// switch is off. The initializer creates an empty set, and the listed countries act only
        /// as the editor's default.
        /// </summary>
        [DataMember(Name = "allowedCountryCodes")]
        [JsonConfEditor(Label = "Allowed Countries", DefaultValue = "AU, CA, CH, DE, FI, FR, GB, NO, SE, US",
            HideWhen = ".parent._children{ .key == 'enabled' && .value == 0 }",
            ChildName = "Country", HelpText = "Specifies a list of countries used in the National Identification Number (NIN) extraction. The supported countries are Australia (AU), Canada (CA), Switzerland (CH), Germany (DE), Finland (FI), France (FR), Great Britain (GB), Norway (NO), Sweden (SE), and United States (US).")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public HashSet<string> AllowedCountryCodes { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    }
}
