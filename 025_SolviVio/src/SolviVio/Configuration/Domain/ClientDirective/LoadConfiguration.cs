using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Instructs the UI to load a domain's configuration from the server.
    /// </summary>
    [Serializable, DataContract]
    public class LoadConfiguration : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type
            => ClientDirectiveType.LoadConfiguration;

        /// <summary>
        /// Gets or sets the domain ID.
        /// </summary>
        [DataMember(Name = "domainId")]
        public string DomainId { get; set; }

        /// <summary>
        /// Gets or sets the configuration JSON.
        /// </summary>
        /// <value>
        /// The configuration JSON.
        /// </value>
        [DataMember(Name = "configuration")]
        public string Configuration { get; set; }

        /// <summary>
        /// Gets or sets a flag for whether the configuration is "dirty" - i.e. not saved yet.
        /// </summary>
        [DataMember(Name = "isDirty", EmitDefaultValue = false)]
        public bool? IsDirty { get; set; }
    }
}
