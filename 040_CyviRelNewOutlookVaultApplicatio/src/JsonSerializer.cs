/*
 * Converts objects to and from JSON with Newtonsoft.Json, mapping property names to snake_case, so
 * a property FirstName reads and writes as "first_name". Both methods build the same settings anew
 * on each call, so they stay symmetric.
 */
#nullable enable
using Microsoft.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CyviRel.NewOutlook.VaultApplication
{
    internal class JsonSerializer
    {
        /// <summary>
        /// Formatting affects only output, so Indented has no effect here; the JSON text "null"
        /// yields default(T).
        /// </summary>
        public static T? Deserialize<T>(string json)
        {
            var DefaultContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy()
            };
            return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings
            {
                ContractResolver = DefaultContractResolver,
                Formatting = Formatting.Indented,
            });
        }
        /// <summary>
        /// Output is indented across several lines, not compact.
        /// </summary>
        public static string Serialize<T>(T item)
        {
            var DefaultContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy()
            };
            return JsonConvert.SerializeObject(item, new JsonSerializerSettings
            {
                ContractResolver = DefaultContractResolver,
                Formatting = Formatting.Indented,
            });
        }
    }
}
