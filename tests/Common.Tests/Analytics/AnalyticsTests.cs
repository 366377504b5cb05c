using System;
using System.Linq;
using CyviRel.Analytics;
using TelemetryIngestion;
using Xunit;

namespace CyviRel.Tests.Common.Analytics
{
    public class AnalyticsTests
    {
        [Fact]
        public void InitializesAndSendsEventAndMetricToIngestionEndpoint()
        {
            using (var endpoint = new IngestionEndpoint())
            {
                var analytics = new CyviRel.Analytics.Analytics();
                analytics.Initialize(TelemetryChannelMode.InMemory, DebugLogMode.Off, false,
                    endpoint.ConnectionString(Guid.NewGuid().ToString()), "Test Edition", "1.2.3",
                    "{\"properties\":[{\"Flushing\": \"enable\"}]}",
                    "{\"properties\":[{\"Site\": \"North\"},{\"User\": \"42\"}]}");
                Assert.True(analytics.ConnectionEstablished());

                analytics.TrackCustomEventWithValue("SAVED", "DOCS", 7, "activity-1");
                analytics.TrackCustomMetric("PAGES", "DOCS", 12, "{vault}", "42", "activity-1");
                // Dispose flushes the channel, so the items are read only after it.
                analytics.Dispose();

                var items = endpoint.Items;
                // The initialized event must be sent exactly once for a new client.
                var initialized = items.Single(i => (string)i.SelectToken("data.baseData.name") == "MFANALYTICS-INITIALIZED");
                Assert.Equal("TRUE", (string)initialized.SelectToken("data.baseData.properties.NewTelemetryClientInstance"));

                // The event name is the category followed by the action: "DOCS-SAVED".
                var saved = items.Single(i => (string)i.SelectToken("data.baseData.name") == "DOCS-SAVED");
                Assert.Equal(7.0, (double)saved.SelectToken("data.baseData.measurements.Value"));
                Assert.Equal("activity-1", (string)saved.SelectToken("data.baseData.properties.Activity"));
                Assert.Equal("Test Edition", (string)saved.SelectToken("data.baseData.properties.Product"));
                // The vault user id travels only as its hash.
                var user = (string)saved.SelectToken("data.baseData.properties.User");
                Assert.False(string.IsNullOrEmpty(user));
                Assert.NotEqual("42", user);

                // A metric arrives as MetricData named "DOCS-PAGES" with the value 12.
                var metric = items.Single(i => (string)i.SelectToken("data.baseType") == "MetricData");
                Assert.Equal("DOCS-PAGES", (string)metric.SelectToken("data.baseData.metrics[0].name"));
                Assert.Equal(12.0, (double)metric.SelectToken("data.baseData.metrics[0].value"));
                // The metric carries the same hash as the event, so the hash is stable within a
                // session.
                Assert.Equal(user, (string)metric.SelectToken("data.baseData.properties.User"));
            }
        }

        [Fact]
        public void TracksNothingBeforeInitializeAndBuildsInitializedJson()
        {
            var analytics = new CyviRel.Analytics.Analytics();
            // Flushing on leaving is turned off, so Dispose before Initialize has nothing to send.
            analytics.SetFlushWhenLeaving(false);
            Assert.False(analytics.ConnectionEstablished());
            // Before Initialize, tracking must neither throw nor connect.
            analytics.TrackCustomEvent("X", "Y", "a");
            analytics.Dispose();

            // The quotes in the product are escaped as \" inside the JSON string, and the metrics
            // stay empty.
            Assert.Equal("{\"properties\":[{\"NewTelemetryClientInstance\": \"FALSE\"},{\"Product\": \"A \\\"B\\\"\"}], \"metrics\":[]}",
                CyviRel.Analytics.Analytics.BuildInitializedEventJson(false, "A \"B\""));
        }
    }
}
