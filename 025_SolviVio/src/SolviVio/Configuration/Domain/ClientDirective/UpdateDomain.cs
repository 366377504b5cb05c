using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using static SolviVio.Configuration.Domain.ConfigurationDomain;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Updates an existing domain's values.
    /// </summary>
    [Serializable, DataContract]
    public class UpdateDomain : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type
            => ClientDirectiveType.UpdateDomain;

        /// <summary>
        /// Gets or sets the domain ID.
        /// </summary>
        [DataMember(Name = "domainId")]
        public string DomainId { get; set; }

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the sort priority.
        /// </summary>
        [DataMember(Name = "sortPriority")]
        public int? SortPriority { get; set; }

        /// <summary>
        /// Gets or sets the status summary.
        /// </summary>
        [DataMember(Name = "statusSummary")]
        public DomainStatusSummary StatusSummary { get; set; }

        /// <summary>
        /// Gets or sets the commands.
        /// </summary>
        [DataMember(Name = "commands")]
        public List<SolviVio.Configuration.Interfaces.Domain.IConfigurationDomainCommand> Commands { get; set; }

        /// <summary>
        /// Gets or sets a flag that instructs whether to force a reload of the client data.
        /// </summary>
        [DataMember(Name = "forceRefresh")]
        public bool? ForceRefresh { get; set; }

        /// <summary>
        /// Gets or sets a flag that instructs whether to restore any currently selected subdomain.
        /// </summary>
        [DataMember(Name = "restoreSelection")]
        public bool? RestoreSelection { get; set; }
    }
}
