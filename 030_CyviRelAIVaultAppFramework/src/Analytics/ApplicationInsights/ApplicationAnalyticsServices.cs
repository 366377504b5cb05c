using System.Runtime.CompilerServices;
using CyviRel.Extensibility.Applications;

namespace CyviRel.AIVaultAppFramework.Analytics.ApplicationInsights
{
    /// <summary>
    /// One analytics service per application context, for the builders created from the context
    /// alone; the events go through the host to its analytics store.
    /// </summary>
    public static class ApplicationAnalyticsServices
    {
        private static readonly ConditionalWeakTable<IApplicationContext, ExternalConnectorHostAnalyticsService> services =
            new ConditionalWeakTable<IApplicationContext, ExternalConnectorHostAnalyticsService>();

        public static IAnalyticsService For(IApplicationContext applicationContext)
        {
            return services.GetValue(applicationContext, context => new ExternalConnectorHostAnalyticsService(context));
        }
    }
}
