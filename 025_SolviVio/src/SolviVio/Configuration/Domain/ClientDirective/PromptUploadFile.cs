using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Prompts the web browser to upload a file.
    /// </summary>
    [Serializable, DataContract]
    public class PromptUploadFile : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type { get; } = ClientDirectiveType.PromptUploadFile;

        /// <summary>
        /// Gets or sets the source / write destination for the uploaded file.
        /// </summary>
        [DataMember(Name = "target")]
        public SourceDefinition Target { get; set; }

        /// <summary>
        /// Gets or sets the allowed file extension.
        /// </summary>
        [DataMember(Name = "extension", EmitDefaultValue = false)]
        public string Extension { get; set; }

        /// <summary>
        /// Gets or sets a flag that defines whether the read data is base64 encoded before writing.
        /// </summary>
        [DataMember(Name = "base64Encode", EmitDefaultValue = false)]
        public bool Base64Encode { get; set; }

        /// <summary>
        /// Gets or sets the filters to apply.
        /// </summary>
        [DataMember(Name = "filters", EmitDefaultValue = false)]
        public string Filters { get; set; }
    }
}
