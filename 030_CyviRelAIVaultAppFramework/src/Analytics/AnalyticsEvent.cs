/*
 * Collects named numeric metrics and string properties for one analytics event and renders them as
 * JSON for sending. Adding a key that already exists overwrites its earlier value. The public
 * enumerations return immutable snapshots, so callers can't change the event through them.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Newtonsoft.Json;

namespace CyviRel.AIVaultAppFramework.Analytics
{
    public class AnalyticsEvent
    {
        public string EventName { get; }

        public string EventCategory { get; }

        /// <summary>
        /// Each read builds a new immutable copy, so metrics added later do not appear in a
        /// snapshot taken earlier.
        /// </summary>
        public IEnumerable<KeyValuePair<string, double>> EventMetrics => metrics.ToImmutableDictionary();

        public IEnumerable<KeyValuePair<string, string>> EventProperties => properties.ToImmutableDictionary();

        private readonly Dictionary<string, double> metrics = new Dictionary<string, double>();

        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public AnalyticsEvent(string eventName, string eventCategory)
        {
            this.EventName = eventName;
            this.EventCategory = eventCategory;
        }

        public void AddProperty(string propertyName, string propertyValue)
        {
            
            // The indexer replaces silently, so the last value wins. For example, adding "Vault"
            // twice keeps only the second value.
            properties[propertyName] = propertyValue;
        }

        public void AddMetric(string metricName, double metricValue)
        {
            
            metrics[metricName] = metricValue;
        }

        public string ToJson()
        {
            // Each section becomes an array of one-entry objects rather than a single object. For
            // example, a Duration of 12.5 gives
            // {"metrics":[{"Duration":12.5}],"properties":[...]}. The name and category are left
            // out of the JSON.
            var safeObject = new Dictionary<string, object>
            {
                { "metrics", this.metrics.Select(x => new Dictionary<string, double> { { x.Key, x.Value } }) },
                { "properties", this.properties.Select(x => new Dictionary<string, string> { { x.Key, x.Value } }) }
            };

            return JsonConvert.SerializeObject(safeObject);
        }
    }
}
