/*
 * Gives dashboard code one source for the predictor's dashboard data, service declaration and
 * custom configuration. AddMsg writes a message at a chosen verbosity, which defaults to Info.
 */
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.SimpleLog;
using CyviRel.SmartMetadata.Configuration;
using CyviRel.SmartMetadata.Dashboard.Model;

namespace CyviRel.SmartMetadata.Dashboard
{
    public interface IDashboardDataProvider
    {
        MetadataPredictorDashboardData DashboardData { get; }
        IntelligenceServiceDeclaration Declaration { get; }
        MetadataPredictorConfiguration CustomConfiguration { get; }

        void AddMsg(string msg, VerbosityOptions verbosityOfThisMsg = VerbosityOptions.Info);
    }
}
