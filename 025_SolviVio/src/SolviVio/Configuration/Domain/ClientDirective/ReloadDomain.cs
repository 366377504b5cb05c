using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Re-add a configuration domain, clearing any cached data (source definitions will re-load).
    /// </summary>
    [Serializable, DataContract]
    public class ReloadDomain : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type
            => ClientDirectiveType.ReloadDomain;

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
