using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Refreshes the content of a status dashboard frame.
    /// </summary>
    [Serializable, DataContract]
    public class UpdateDashboardContent : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type
            => ClientDirectiveType.UpdateDashboardContent;

        /// <summary>
        /// Gets or sets the content.
        /// </summary>
        [DataMember(Name = "content")]
        public string Content { get; set; }

        /// <summary>
        /// Gets or sets the dashboard element to update. If null or empty, the main dashboard element is updated.
        /// </summary>
        [DataMember(Name = "target")]
        public string Target { get; set; }

        /// <summary>
        /// Gets or sets the mode to use.
        /// </summary>
        [DataMember(Name = "mode"), JsonConverter(typeof(StringEnumConverter))]
        public DashboardUpdateMode Mode { get; set; }
    }
}
