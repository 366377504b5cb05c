/*
 * Serializable description of a plugin: default and scope flags, name, assembly, bridge class and
 * two named-value configuration collections. Without an explicit value, the bridge class names the
 * authentication bridge type, and both collections start empty.
 */
using CyviRel.Common.Types.Attributes;
using System;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types
{
	[Serializable]
	[DataContract]
	[NativeType("CMF_PluginInfo")]
	public class PluginInfo
	{
		[DataMember(Name = "isDefault")]
		[NativeMember(Name = "IsDefault")]
		public bool IsDefault { get; set; }

		[DataMember(Name = "isScopeIndependent")]
		[NativeMember(Name = "IsScopeIndependent")]
		public bool IsScopeIndependent { get; set; }

		[DataMember(Name = "name")]
		[NativeMember(Name = "Name")]
		public string Name { get; set; }

		[DataMember(Name = "assemblyName")]
		[NativeMember(Name = "AssemblyName")]
		public string AssemblyName { get; set; }

		[DataMember(Name = "bridgeClassName")]
		[NativeMember(Name = "BridgeClassName")]
		public string BridgeClassName { get; set; } = "CyviRel.AuthenticationProviders.AuthenticationBridges.AuthenticationBridge";

		[DataMember(Name = "configurationSource")]
		[NativeMember(IsPointer = true, Name = "ConfigurationSource")]
		public NamedValueCollection ConfigurationSource { get; set; } = new NamedValueCollection();

		/// <summary>
		/// Configuration and ConfigurationSource start as separate instances, so changing one does
		/// not affect the other.
		/// </summary>
		[DataMember(Name = "configuration")]
		[NativeMember(IsPointer = true, Name = "Configuration")]
		public NamedValueCollection Configuration { get; set; } = new NamedValueCollection();
	}
}
