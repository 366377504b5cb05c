using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace CyviRel.Analytics
{
    /// <summary>
    /// Reads the JSON that callers hand in: {"properties":[{"Name": "value"}, ...], "metrics":[{"Name": 1.5}, ...]}
    /// (the form BuildInitializedEventJson and the applications' event builders write), and the
    /// advanced settings and global properties as one object of pairs.
    /// </summary>
    public partial class Analytics
    {
        /// <summary>
        /// Collects the "properties" pairs; the keys this plugin recognizes are pseudonymized.
        /// </summary>
        private IDictionary<string, string> ParseJsonProperties(string json)
        {
            var properties = new Dictionary<string, string>();
            // Settings and global properties come in the documented form {"Property":"Val1", ...}.
            var pairs = string.IsNullOrWhiteSpace(json) || JObject.Parse(json)["properties"] is JArray ? ReadJsonPairs(json, "properties") : JObject.Parse(json).Properties();
            foreach (var pair in pairs)
            {
                properties[pair.Name] = pair.Value.Type == JTokenType.Null ? null : pair.Value.ToString();
            }
            return PseudonymizeProperties(properties);
        }

        /// <summary>
        /// Collects the "metrics" pairs as numbers.
        /// </summary>
        private IDictionary<string, double> ParseJsonMetrics(string json)
        {
            var metrics = new Dictionary<string, double>();
            foreach (var pair in ReadJsonPairs(json, "metrics"))
            {
                metrics[pair.Name] = pair.Value.Value<double>();
            }
            return metrics;
        }

        private static IEnumerable<JProperty> ReadJsonPairs(string json, string section)
        {
            if (string.IsNullOrWhiteSpace(json))
                yield break;
            if (!(JObject.Parse(json)[section] is JArray items))
                yield break;
            foreach (var item in items)
            {
                if (item is JObject pairs)
                {
                    foreach (var pair in pairs.Properties())
                        yield return pair;
                }
            }
        }
    }
}
