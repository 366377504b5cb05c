using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Displays a modal dashboard.
    /// </summary>
    [Serializable, DataContract]
    public class ShowModalDashboard : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type => ClientDirectiveType.ShowModalDashboard;

        /// <summary>
        /// Gets or sets the dashboard content.
        /// </summary>
        [DataMember(Name = "content")]
        public string Content { get; set; }
    }
}
