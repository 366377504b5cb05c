/*
 * Holds two optional login URL overrides, one for a production environment and one for a sandbox.
 * They are serialized under camel-case data member names and shown in the JSON configuration
 * editor, where only the ConfigurationChanger level may change them.
 */
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.JALMETRA.Salesforce
{
    [DataContract]
    [JsonConfEditor()]
    public class MyDomainConfiguration
    {
        /// <summary>
        /// Both properties start as empty strings rather than null, so code reading an unset value
        /// sees "" without a null check.
        /// </summary>
        [DataMember(Name = "myDomainUrl", IsRequired = false, EmitDefaultValue = false)]
        [JsonConfEditor(Label = "My Domain URL",
            HelpText = "If the Salesforce CRM service is not a sandbox environment, enter the My Domain URL here." +
                       "\n" +
                       "When this is set, the connection uses this login URL instead of the default Salesforce URL https://login.salesforce.com.",
            IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ConfigurationChanger)]
        public string MyDomainUrl { get; set; } = "";

        [DataMember(Name = "myDomainSandboxUrl", IsRequired = false, EmitDefaultValue = false)]
        [JsonConfEditor(Label = "My Domain Sandbox URL",
            HelpText =
                "If the Salesforce CRM service is a sandbox environment, enter the My Domain URL here." +
                "\n" +
                "When this is set, the connection uses this login URL instead of the default Salesforce URL https://test.salesforce.com.",
            IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ConfigurationChanger)]
        public string MyDomainSandboxUrl { get; set; } = "";
    }
}
