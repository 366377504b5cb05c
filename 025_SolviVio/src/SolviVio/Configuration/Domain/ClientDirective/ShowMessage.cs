using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Shows a message box to the end user.
    /// </summary>
    [Serializable, DataContract]
    public class ShowMessage : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type
         => ClientDirectiveType.ShowMessage;

        /// <summary>
        /// Gets or sets the display message.
        /// </summary>
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
