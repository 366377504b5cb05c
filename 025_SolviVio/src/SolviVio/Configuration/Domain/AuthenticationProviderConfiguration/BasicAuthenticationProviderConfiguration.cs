/*
 * Settings for the basic authentication provider, which carries only a name, its assembly and the
 * shared plugin-info keys. The aggregate configuration holds at most one of these, while the other
 * provider kinds come in lists.
 */
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.AuthenticationProviderConfiguration
{
    [Serializable]
    [DataContractAttribute]
    public class BasicAuthenticationProviderConfiguration
    {
        [DataMember(Name = "name", IsRequired = true, Order = 1)]
        public string Name { get; set; }

        /// <summary>
        /// Name and assembly are the only required keys. The constructor presets Assembly to this
        /// editor default, so a new instance is written out with an assembly value already in
        /// place.
        /// </summary>
        [DataMember(Name = "assembly", EmitDefaultValue = true, IsRequired = true, Order = 2)]
        [JsonConfEditor(Hidden = true, DefaultValue = "CyviRel.AuthenticationProviders.Basic")]
        public string Assembly { get; set; }

        [DataMember(Name = "piScope", EmitDefaultValue = true, Order = 30)]
        [JsonConfEditor(Hidden = true, DefaultValue = "")]
        public string PluginInfoScope { get; set; }

        [DataMember(Name = "scopeIndependent", EmitDefaultValue = true, Order = 31)]
        [JsonConfEditor(Hidden = true, DefaultValue = true)]
        public bool PluginInfoScopeIndependent { get; set; }

        [DataMember(Name = "bridgeClass", EmitDefaultValue = true, Order = 32)]
        [JsonConfEditor(Hidden = true, DefaultValue = "")]
        public string PluginInfoBridgeClass { get; set; }

        public BasicAuthenticationProviderConfiguration()
        {
            Assembly = "CyviRel.AuthenticationProviders.Basic";
        }
    }
}
