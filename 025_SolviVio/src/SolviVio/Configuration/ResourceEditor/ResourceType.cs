using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.ResourceEditor
{
    /// <summary>
    /// Defines a resource type definition.
    /// </summary>
    [DataContract]
    public class ResourceType
    {
        /// <summary>
        /// Identifier of the resource type.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <summary>
        /// User-visible name of the resource type.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// If true, the resource contents are Base-64 encoded.
        /// </summary>
        [DataMember(Name = "base64Encode")]
        public bool Base64Encode { get; set; }

        /// <summary>
        /// Maximum size of the resource contents in bytes.
        /// </summary>
        [DataMember(Name = "maxSize")]
        public long MaxSize { get; set; }

        /// <summary>
        /// List of allowed extensions. Empty or null, if any file type is allowed.
        /// </summary>
        [DataMember(Name = "allowedExtensions")]
        public string[] AllowedExtensions { get; set; }

        /// <summary>
        /// Provides option for overriding the file filter in the browser's upload file dialog.
        /// </summary>
        [DataMember(Name = "openFileFilter")]
        public string FileFilter { get; set; }

        /// <summary>
        /// Clones this type instance.
        /// </summary>
        /// <returns>The clone.</returns>
        public ResourceType Clone()
        {
            // AllowedExtensions is copied into a new array so the clone's list can change
            // independently; all other members are strings or value types.
            return new ResourceType()
            {
                Id = this.Id,
                Name = this.Name,
                Base64Encode = this.Base64Encode,
                MaxSize = this.MaxSize,
                AllowedExtensions = this.AllowedExtensions?.ToArray(),
                FileFilter = this.FileFilter
            };
        }

        /// <summary>
        /// Serializes the instance to string.
        /// </summary>
        /// <returns>The serialized string.</returns>
        public virtual string Serialize()
        {
            // Newtonsoft.Json honours the DataMember names, so the JSON keys are "id", "name",
            // "maxSize" and so on.
            return JsonConvert.SerializeObject(this);
        }
    }
}
