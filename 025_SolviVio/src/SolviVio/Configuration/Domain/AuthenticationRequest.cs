using SolviVio.Configuration.Interfaces.Domain;
using System;
using System.Collections.Generic;

namespace SolviVio.Configuration.Domain
{
	/// <summary>
	/// Contains information related to a single authentication provider registration.
	/// </summary>
	[Serializable]
	[System.Runtime.Serialization.DataContractAttribute]
	public class AuthenticationRequest
	{
		/// <summary>
		/// Repository ID this extension applies to.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "repositoryId", EmitDefaultValue = false, IsRequired = true, Order = 1 )]
		public string RepositoryId { get; set; }

		/// <summary>
		/// Repository display name this extension applies to.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "repositoryDisplayName", EmitDefaultValue = false, IsRequired = false, Order = 2)]
		public string RepositoryDiplayName { get; set; }

		/// <summary>
		/// Identifier of how provider is authenticated.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "accountIdentifier", EmitDefaultValue = false, IsRequired = true, Order = 3 )]
		public string AccountIdentifier { get; set; }
		/// <summary>
		/// Name of the authentication provider configuration.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "name", EmitDefaultValue = false, IsRequired = true, Order = 4 )]
		public string Name { get; set; }

		/// <summary>
		/// Assembly name.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "assemblyName", EmitDefaultValue = false, IsRequired = true, Order = 5 )]
		public string AssemblyName { get; set; }

		/// <summary>
		/// Is this instance the default one?
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "isDefault", EmitDefaultValue = true, IsRequired = false, Order = 6 )]
		public bool IsDefault { get; set; }

		/// <summary>
		/// Does the authentication provider provide routines, which are login independent?
		/// </summary>
		/// <remarks>
		/// There are cases in which a client application does not have an user logged in. This parameter marks that an application can still use
		/// this particular authentication provider.
		/// </remarks>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "isScopeIndependent", EmitDefaultValue = true, IsRequired = false, Order = 7)]
		public bool IsScopeIndependent { get; set; }

		/// <summary>
		/// Class name in the bridge assembly.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "bridgeClassName", EmitDefaultValue = true, IsRequired = false, Order = 8 )]
		public string BridgeClassName { get; set; }

		/// <summary>
		/// Configuration parameters.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "configuration", EmitDefaultValue = true, IsRequired = false, Order = 9 )]
		public Dictionary<string, string> Configuration { get; set; }

		/// <summary>
		/// Extension method to be run on the M-Files server (when required).
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "extensionMethod", EmitDefaultValue = true, IsRequired = false, Order = 10)]
		public SourceDefinition ExtensionMethod { get; set; }

		/// <summary>
		/// The identifier of the request from the original source so that
		/// we can return the result to the original caller.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "requestIdentifier", EmitDefaultValue = false, IsRequired = false, Order = 11)]
		public string RequestIdentifier { get; set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		public AuthenticationRequest()
		{
			// This is the default bridge class, used unless the caller overrides it. Because
			// EmitDefaultValue is true, it is always serialized.
			this.BridgeClassName = "CyviRel.AuthenticationProviders.AuthenticationBridges.AuthenticationBridge";
			// Configuration starts as an empty dictionary so callers can add entries without a
			// null check. It is serialized as an empty object, not null.
			this.Configuration = new System.Collections.Generic.Dictionary<string, string>();
		}

	}
}
