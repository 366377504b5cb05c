/*
 * Serializable settings for connecting through an authenticating proxy: host, port, user name,
 * password and an optional domain. They are edited through the JSON configuration editor, and only
 * the ConfigurationChanger level may change them.
 */
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.JALMETRA.Salesforce
{
    /// <summary>
    /// Proxy connection configuration.
    /// </summary>
    [DataContract]
    [JsonConfEditor()]
    public class ProxyConnection
    {
        /// <summary>
        /// The serializer treats every member as optional, while the editor marks all but Domain as
        /// required. A stored configuration may therefore still lack these values.
        /// </summary>
        [DataMember(Name = "host", IsRequired = false, EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Host", HelpText = "The proxy host connection address.", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ConfigurationChanger)]
        public string Host { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, a port of 0 is left out when written, and a missing port
        /// reads back as 0.
        /// </summary>
        [DataMember(Name = "port", IsRequired = false, EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Port", HelpText = "The proxy host connection port number.", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ConfigurationChanger)]
        public int Port { get; set; }

        [DataMember(Name = "userName", IsRequired = false, EmitDefaultValue = false)]
        [JsonConfEditor(Label = "User Name", HelpText = "The user name.", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ConfigurationChanger)]
        public string UserName { get; set; }

        [DataMember(Name = "password", IsRequired = false, EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Password", HelpText = "The password.", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ConfigurationChanger)]
        public string Password { get; set; }

        /// <summary>
        /// Domain is the only member the editor leaves optional.
        /// </summary>
        [DataMember(Name = "domain", IsRequired = false, EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Domain", HelpText = "The domain.", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ConfigurationChanger)]
        public string Domain { get; set; }
    }
}
