using CyviRel.Extensibility.IntelligenceServices;

namespace CyviRel.Extensibility.Framework.IntelligenceServices
{
    /// <summary>
    /// An intelligence provider that keeps data for its dashboard.
    /// </summary>
    public interface IDashboardEnabledIntelligenceProvider : IIntelligenceProvider
    {
        IntelligenceServiceDashboardData DashboardData { get; }
    }
}
