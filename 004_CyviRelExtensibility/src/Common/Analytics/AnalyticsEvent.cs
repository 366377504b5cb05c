using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.Applications;
using Newtonsoft.Json;
using MFilesAPI;

namespace CyviRel.Extensibility.Common.Analytics
{
    /// <summary>
    /// Collects data to be sent as an analytics event.
    /// </summary>
    public partial class AnalyticsEvent
    {
        /// <summary>
        /// The category that system-defined external connector applications (such as CMIS and SharePoint External Objects types) use.
        /// </summary>
        /// <remarks>
        /// This exists for backward-compatibility.
        /// The recommended approach is to define a new category for your application.
        /// </remarks>
        private const string ExternalConnectorHostCategory = "ECH";
        /// <summary>
        /// Names are dictionary keys. Adding a name a second time throws ArgumentException, and a
        /// null name throws ArgumentNullException.
        /// </summary>
        private readonly IDictionary<string, double> metrics = new Dictionary<string, double>();
        private readonly IDictionary<string, string> properties = new Dictionary<string, string>();

        private AnalyticsRelay AnalyticsRelay { get; }

        private IApplicationContext ApplicationContext { get; }

        /// <summary>
        /// Name of the event.
        /// </summary>
        public string EventName { get; internal set; }

        /// <summary>
        /// Event category, for example, ApplicationHost.
        /// </summary>
        public string EventCategory { get; internal set; }

        /// <summary>
        /// Empty Constructor for serialization purposes.
        /// </summary>
        public AnalyticsEvent()
        {
        }

        /// <summary>
        /// Events built this way fall under the backward-compatible "ECH" category.
        /// </summary>
        private AnalyticsEvent(string eventName, IApplicationContext applicationContext)
        {
            Init(AnalyticsEvent.ExternalConnectorHostCategory, eventName, applicationContext);
        }

        private AnalyticsEvent(string eventCategory, string eventName, IApplicationContext applicationContext)
        {
            Init(eventCategory, eventName, applicationContext);
        }

        /// <summary>
        /// Construct a new analytics event with a category and an event name.
        /// </summary>
        /// <param name="eventCategory">The category of the event, e.g. AnalyticsCategories.ApplicationHost.</param>
        /// <param name="eventName">The name of the event.</param>
        public AnalyticsEvent(string eventCategory, string eventName)
        {
            // Sets only category and name. Init is not called, so the relay and application
            // context stay unset.
            this.EventCategory = eventCategory;
            this.EventName = eventName;
        }

        /// <summary>
        /// Add a string-type property to this event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="propertyValue">Value of the property.</param>
        public void AddProperty(string propertyName, string propertyValue)
        {
            properties.Add(new KeyValuePair<string, string>(propertyName, propertyValue));
        }

        /// <summary>
        /// Add a metric to this event.
        /// </summary>
        /// <param name="metricName">The name of the metric.</param>
        /// <param name="metricValue">The value of the metric.</param>
        public void AddMetric(string metricName, double metricValue)
        {
            metrics.Add(new KeyValuePair<string, double>(metricName, metricValue));
        }

        /// <summary>
        /// Dumps the current analytics data structure as JSON.
        /// </summary>
        /// <returns>A string containing the JSON for this event.</returns>
        public string ToJson()
        {
            // Each metric becomes a one-entry object. Example: metrics a=1 and b=2 give
            // {"metrics":[{"a":1.0},{"b":2.0}],"properties":[]}. With nothing added, both arrays
            // are empty. Entry order follows dictionary enumeration.
            var metricsList = new List<IDictionary<string, double>>();
            foreach (var metric in this.metrics)
            {
                var metricsEntry = new Dictionary<string, double>
                {
                    {metric.Key, metric.Value}
                };
                metricsList.Add(metricsEntry);
            }

            var propertiesList = new List<IDictionary<string, string>>();
            foreach (var property in this.properties)
            {
                var propertiesEntry = new Dictionary<string, string>
                {
                    {property.Key, property.Value}
                };
                propertiesList.Add(propertiesEntry);
            }

            //The object to serialize must be an array of individual properties, not a single object with multiple properties
            return JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                {"metrics", metricsList.ToArray()},
                {"properties", propertiesList.ToArray()}
            });
        }
    }
}
