/*
 * Fills one AnalyticsEvent step by step and hands it to an IAnalyticsService. A builder is created
 * with a name and category, either for a given service or for an application context. Each With*
 * call then adds a metric or property and returns the same builder, and Send or Build ends the
 * chain. Delegates and lazies are evaluated at once. If one of them throws, or Send throws, the
 * exception goes to the optional callback instead of propagating, so a failed value only leaves
 * its key out.
 */
using System;
using System.Globalization;

namespace CyviRel.AIVaultAppFramework.Analytics
{
    public class AnalyticsEventBuilder
    {
        private readonly IAnalyticsService analyticsService;
        private readonly Action<string, Exception> exceptionCallback;
        private readonly AnalyticsEvent analyticsEvent;

        private AnalyticsEventBuilder(IAnalyticsService analyticsService, string eventName, string category, Action<string, Exception> exceptionCallback = null)
        {
            this.analyticsService = analyticsService;
            this.exceptionCallback = exceptionCallback;
            this.analyticsEvent = new AnalyticsEvent(eventName, category);
        }

        public static AnalyticsEventBuilder CreateBuilder(IAnalyticsService analyticsService, string eventName, string category, Action<string, Exception> exceptionCallback = null)
        {
            return new AnalyticsEventBuilder(analyticsService, eventName, category, exceptionCallback);
        }

        public static AnalyticsEventBuilder CreateBuilder(CyviRel.Extensibility.Applications.IApplicationContext applicationContext, string eventName, string category, Action<string, Exception> exceptionCallback = null)
        {
            // Looks up the analytics service for the application context and then delegates to the
            // service overload.
            return CreateBuilder(ApplicationInsights.ApplicationAnalyticsServices.For(applicationContext), eventName, category, exceptionCallback);
        }

        public AnalyticsEventBuilder WithMetric(string metricName, double metricValue)
        {
            analyticsEvent.AddMetric(metricName, metricValue);
            return this;
        }

        public AnalyticsEventBuilder WithMetric(string metricName, Func<double> metricValueFunc)
        {
            try
            {
                // The delegate runs now, not at Send, so the value reflects the moment of this
                // call.
                analyticsEvent.AddMetric(metricName, metricValueFunc());
            }
            catch (Exception ex)
            {
                // The message names the method, the event and the key, for example "WithMetric:
                // Run-VA_DISCOVERY: Duration". When no callback was given, the error is dropped
                // silently.
                exceptionCallback?.Invoke(FormatExceptionCallbackMessage(nameof(WithMetric), metricName), ex);
            }
            return this;
        }

        public AnalyticsEventBuilder WithMetric(string metricName, Lazy<double> metricValueLazy)
        {
            try
            {
                // Reading Value forces the lazy to evaluate here if it has not done so already.
                analyticsEvent.AddMetric(metricName, metricValueLazy.Value);
            }
            catch (Exception ex)
            {
                exceptionCallback?.Invoke(FormatExceptionCallbackMessage(nameof(WithMetric), metricName), ex);
            }
            return this;
        }

        public AnalyticsEventBuilder WithProperty(string propertyName, string propertyValue)
        {
            analyticsEvent.AddProperty(propertyName, propertyValue);
            return this;
        }

        public AnalyticsEventBuilder WithProperty(string propertyName, Func<string> propertyValueFunc)
        {
            try
            {
                analyticsEvent.AddProperty(propertyName, propertyValueFunc());
            }
            catch (Exception ex)
            {

                exceptionCallback?.Invoke(FormatExceptionCallbackMessage(nameof(WithProperty), propertyName), ex);
            }
            return this;
        }

        public AnalyticsEventBuilder WithProperty(string propertyName, Lazy<string> propertyValueLazy)
        {
            try
            {
                analyticsEvent.AddProperty(propertyName, propertyValueLazy.Value);
            }
            catch (Exception ex)
            {

                exceptionCallback?.Invoke(FormatExceptionCallbackMessage(nameof(WithProperty), propertyName), ex);
            }
            return this;
        }

        public AnalyticsEventBuilder WithProperty(string propertyName, bool propertyValue)
        {
            // The invariant culture yields "True" or "False" whatever the server's locale is.
            analyticsEvent.AddProperty(propertyName, propertyValue.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        public AnalyticsEventBuilder WithProperty(string propertyName, DateTime propertyValue)
        {
            // ToUniversalTime treats a Local or Unspecified kind as local time, and the "O"
            // round-trip text of the UTC result ends in Z.
            analyticsEvent.AddProperty(propertyName, propertyValue.ToUniversalTime().ToString("O"));
            return this;
        }

        public AnalyticsEventBuilder WithProperty(string propertyName, DateTimeOffset propertyValue)
        {
            // UtcDateTime gives a Utc-kind DateTime, so the text has the same form as the DateTime
            // overload's.
            analyticsEvent.AddProperty(propertyName, propertyValue.ToUniversalTime().UtcDateTime.ToString("O"));
            return this;
        }

        public AnalyticsEventBuilder WithProperty(string propertyName, long propertyValue)
        {
            // The "D" format writes plain digits with no group separators and a leading minus for
            // negative values.
            analyticsEvent.AddProperty(propertyName, propertyValue.ToString("D"));
            return this;
        }

        public AnalyticsEventBuilder WithDuration(double duration)
        {
            // Pair this with AnalyticsHelper.ToDurationMetric to get the elapsed milliseconds
            // between two timestamps.
            analyticsEvent.AddMetric(AIAnalyticsMetrics.DurationMs, duration);
            return this;
        }

        public void Send()
        {
            try
            {
                // The event is passed as it is, so the service may add properties to it.
                analyticsService.TrackEvent(analyticsEvent);
            }
            catch (Exception ex)
            {
                exceptionCallback?.Invoke(FormatExceptionCallbackMessage(nameof(Send), null), ex);
            }
        }

        public AnalyticsEvent Build()
        {
            // Returns the live event, not a copy, so later With* calls on this builder still
            // change it.
            return analyticsEvent;
        }

        private string FormatExceptionCallbackMessage(string methodName, string context = null)
        {
            // Produces "method: name-category", and appends ": context" only when a context is
            // given.
            return $"{methodName}: {this.analyticsEvent.EventName}-{this.analyticsEvent.EventCategory}" + (context is null ? "" : $": {context}");
        }
    }
}
