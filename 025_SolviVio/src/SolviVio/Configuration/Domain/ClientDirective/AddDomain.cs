using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Adds a new configuration domain, or updates an existing one.
    /// </summary>
    [Serializable, DataContract]
    public class AddDomain : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type
            => ClientDirectiveType.AddDomain;

        /// <summary>
        /// Gets or sets the domain.
        /// </summary> 
        [DataMember(Name = "domain")]
        public ConfigurationDomain Domain { get; set; }

        /// <summary>
        /// Gets or sets the parent domain ID.
        /// </summary>
        [DataMember(Name = "parentDomainId")]
        public string ParentDomainId { get; set; }
    }
}
