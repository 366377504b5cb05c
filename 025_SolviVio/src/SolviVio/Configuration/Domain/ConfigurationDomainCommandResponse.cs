using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolviVio.Configuration.Domain
{


	/// <summary>
	/// The options the client should make available to resolve a specific response.
	/// </summary>
	[Serializable]
	[System.Runtime.Serialization.DataContractAttribute]
	public class ConfigurationDomainCommandResponse
	{
		/// <summary>
		/// An optional array of directives to provide specific information from a request to the user
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "directives", EmitDefaultValue = true)]
		public List<IClientDirective> Directives { get; set; }

		/// <summary>
		/// Constructor which ensures the object has correct state.
		/// </summary>
		public ConfigurationDomainCommandResponse()
		{
			// Directives starts as an empty list so it serializes as [] instead of null, since
			// EmitDefaultValue is true.
			this.Directives = new List<IClientDirective>();
		}
	}

}
