using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Prompts the web browser to download a file.
    /// </summary>
    [Serializable, DataContract]
    public class PromptDownloadFile : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type { get; } = ClientDirectiveType.PromptDownloadFile;

        /// <summary>
        /// Gets or sets the file content.
        /// </summary>
        [DataMember(Name = "content")]
        public string Content { get; set; }

        /// <summary>
        /// Gets or sets whether the content is base64 encoded.
        /// </summary>
        [DataMember(Name = "base64Encoded", EmitDefaultValue = false)]
        public bool Base64Encoded { get; set; }

        /// <summary>
        /// Gets or sets the filename suggested to the user.
        /// </summary>
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the filters to apply.
        /// </summary>
        [DataMember(Name = "filters", EmitDefaultValue = false)]
        public string Filters { get; set; }
    }
}
