using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;
using static SolviVio.Configuration.Domain.ConfigurationDomain;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Updates a domain's status summary.
    /// </summary>
    [Serializable, DataContract]
    public class UpdateStatusSummary : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type
            => ClientDirectiveType.UpdateStatusSummary;

        /// <summary>
        /// Gets or sets the domain ID.
        /// </summary>
        [DataMember(Name = "domainId")]
        public string DomainId { get; set; }

        /// <summary>
        /// Gets or sets the status summary.
        /// </summary>
        [DataMember(Name = "statusSummary")]
        public DomainStatusSummary StatusSummary { get; set; }
    }
}
