/*
 * Dashboard data for a classifier provider that also keeps the provider's ID, set once in the
 * constructor and marked to be skipped by XML serialization.
 */
using System.Web.UI;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using SolviVio.Configuration.Domain.Dashboards;

namespace CyviRel.ExternalConnectors.SmartClassifier.Interactive
{
    public class ClassifierServiceDashboardData : IntelligenceServiceDashboardData
    {
        [System.Xml.Serialization.XmlIgnore]
        public string ProviderId { get; }

        public ClassifierServiceDashboardData(string providerId)
        {
            this.ProviderId = providerId;
        }
    }
}
