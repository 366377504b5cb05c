/*
 * Holds the settings for one ADFS-backed authentication provider as a data contract. Each property
 * is read from and written to the key named in its DataMember attribute, in ascending Order. Only
 * name and assembly are marked IsRequired, so a serializer that enforces the contract rejects
 * input missing either of them. Every other key may be absent and then reads as null or false.
 */
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.AuthenticationProviderConfiguration
{
    [Serializable]
    [DataContractAttribute]
    public class AdfsProviderConfiguration
	{
		[DataMember(Name = "name", IsRequired = true, Order = 1)]
		public string Name { get; set; }

		/// <summary>
		/// The constructor assigns the same string that is given here as the editor default, so an
		/// entry created in code and one filled in from the editor start with the same assembly.
		/// </summary>
		[DataMember(Name = "assembly", EmitDefaultValue = true, IsRequired = true, Order = 2)]
		[JsonConfEditor(Hidden = true, DefaultValue = "CyviRel.AuthenticationProviders.Core")]
		public string Assembly { get; set; }

		[DataMember(Name = "adfsServer", Order = 3)]
		public string ADFSServer { get; set; }
		[DataMember(Name = "adfsEndpointUserName", Order = 4)]
		public string ADFSEndpointUserName { get; set; }
		[DataMember(Name = "adfsEndpointWindows", Order = 5)]
		public string ADFSEndpointWindows { get; set; }
		[DataMember(Name = "currentWindowsUser", Order = 6)]
		public bool CurrentWindowsUser { get; set; }
		[DataMember(Name = "rpid", Order = 7)]
		public string RPID { get; set; }

		[DataMember(Name = "authenticationPurpose", Order = 8)]
		public string AuthenticationPurpose { get; set; }

		[DataMember(Name = "enableLogging", Order = 9)]
		public bool EnableLogging { get; set; }

		[DataMember(Name = "allowInteractive", Order = 10)]
		public bool AllowInteractive { get; set; }

		/// <summary>
		/// Orders 30 to 32 sit apart from the provider keys 1 to 10, so these plugin-info keys are
		/// written after them. The same three keys appear on each of the five provider settings
		/// classes here.
		/// </summary>
		[DataMember(Name = "piScope", EmitDefaultValue = true, Order = 30)]
		[JsonConfEditor(Hidden = true, DefaultValue = "")]
		public string PluginInfoScope { get; set; }

		[DataMember(Name = "scopeIndependent", EmitDefaultValue = true, Order = 31)]
		[JsonConfEditor(Hidden = true, DefaultValue = true)]
		public bool PluginInfoScopeIndependent { get; set; }

		[DataMember(Name = "bridgeClass", EmitDefaultValue = true, Order = 32)]
		[JsonConfEditor(Hidden = true, DefaultValue = "")]
		public string PluginInfoBridgeClass { get; set; }

		public AdfsProviderConfiguration()
		{
			Assembly = "CyviRel.AuthenticationProviders.Core";
		}
	}
}
