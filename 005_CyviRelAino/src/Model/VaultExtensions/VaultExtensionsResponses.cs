/*
 * Defines the JSON shape of an extract request, which pairs object data with a map from integer
 * keys to flags.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CyviRel.Aino.Model.VaultExtensions
{
    public class ExtractData
    {
        /// <summary>
        /// The internal setter means only code in this assembly can assign the map.
        /// </summary>
        public Dictionary<int, bool> PropertiesMap { get; internal set; }
    }

    public class VaultExtensionExtractRequest
    {
        /// <summary>
        /// The properties are serialized under the keys "0" and "1" instead of their property
        /// names.
        /// </summary>
        [JsonProperty("0")]
        public ObjectData ObjectData { get; set; }
        [JsonProperty("1")]
        public ExtractData RequestData { get; set; }
    }
}
