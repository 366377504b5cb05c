/*
 * Immutable pairing of the connector's display name with its used open source licenses, consumed
 * by the summary dashboard's description and license panel.
 */
using System.Collections.Generic;

namespace BrariRix.DataStructures
{
    public class ConnectorInformation
    {
        public string ExternalRepositoryName { get; }
        public IReadOnlyList<LicenseInfo> UsedOpenSourceLicenses { get; }

        public ConnectorInformation(string externalRepositoryName, IReadOnlyList<LicenseInfo> usedOpenSourceLicenses)
        {
            ExternalRepositoryName = externalRepositoryName;
            UsedOpenSourceLicenses = usedOpenSourceLicenses;
        }
    }
}
