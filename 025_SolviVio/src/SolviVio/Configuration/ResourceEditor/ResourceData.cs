using Newtonsoft.Json;
using System.Linq;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.ResourceEditor
{
    /// <summary>
    /// Defines a represention of resource data.
    /// </summary>
    [DataContract]
    public class ResourceData
    {
        /// <summary>
        /// Metadata describing the content.
        /// </summary>
        [DataMember(Name = "metadata")]
        public ResourceMetadata Metadata { get; set; }

        /// <summary>
        /// The content encoded in format defined in metadata.
        /// </summary>
        [DataMember(Name = "content")]
        public string Content { get; set; }

        /// <summary>
        /// Serializes the instance to string.
        /// </summary>
        /// <returns>The serialized string.</returns>
        public string Serialize()
        {
            // Serialized with Newtonsoft.Json, which honours the DataMember names, giving
            // "metadata" and "content" keys.
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Deserializes a resource data instance from string.
        /// </summary>
        /// <param name="data">The string to deserialize.</param>
        /// <returns>Deserialized instance.</returns>
        public static ResourceData Deserialize(string data)
        {
            // Null or malformed JSON follows Newtonsoft.Json behaviour: JSON "null" yields null
            // and invalid text throws.
            return JsonConvert.DeserializeObject<ResourceData>(data);
        }
    }
}
