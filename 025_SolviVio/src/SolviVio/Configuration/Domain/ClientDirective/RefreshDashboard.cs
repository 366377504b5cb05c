using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using System;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Refreshes the status dashboard for a configuration domain (configuration was saved).
    /// </summary>
    [Serializable, DataContract]
    public class RefreshDashboard : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type
            => ClientDirectiveType.RefreshDashboard;

        /// <summary>
        /// Gets or sets the domain ID.
        /// </summary>
        [DataMember(Name = "domainId")]
        public string DomainId { get; set; }
    }
}
