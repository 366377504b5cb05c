/*
 * Bundles an object and its query into one JSON request body.
 */
using Newtonsoft.Json;

namespace CyviRel.Aino.Model.VaultExtensions
{
    public class VaultExtensionAskRequest
    {
        /// <summary>
        /// The JSON uses the keys "0" and "1", not the property names.
        /// </summary>
        [JsonProperty("0")]
        public ObjectData ObjectData { get; set; }
        [JsonProperty("1")]
        public AskData RequestData { get; set; }
    }
}
