using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Re-runs validation for the given domain key.
    /// </summary>
    [Serializable, DataContract]
    public class RevalidateDomain : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type
            => ClientDirectiveType.RevalidateDomain;

        /// <summary>
        /// Gets or sets the domain ID.
        /// </summary>
        [DataMember(Name = "domainId")]
        public string DomainId { get; set; }
    }
}
