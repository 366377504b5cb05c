using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Refreshes the list of configuration domain commands.
    /// </summary>
    [Serializable, DataContract]
    public class UpdateCommands : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type
            => ClientDirectiveType.UpdateCommands;

        /// <summary>
        /// Gets or sets the domain ID.
        /// </summary> 
        [DataMember(Name = "domainId")]
        public string DomainId { get; set; }

        /// <summary>
        /// Gets or sets the commands.
        /// </summary>
        [DataMember(Name = "commands")]
        public List<IConfigurationDomainCommand> Commands { get; set; }
    }
}
