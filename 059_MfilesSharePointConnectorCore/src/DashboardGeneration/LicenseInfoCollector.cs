/*
 * Deserializes the license list from the embedded JSON resource on the first call. It stores the
 * list in a static field so later calls return that same list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Mfiles.SharePoint.Connector.Core.Properties;
using BrariRix.DataStructures;

namespace Mfiles.SharePoint.Connector.Core.DashboardGeneration
{
    public static class LicenseInfoCollector
    {
        private static IReadOnlyList<LicenseInfo> _usedLicenses;

        public static IReadOnlyList<LicenseInfo> GetUsedLicenses()
        {
            _usedLicenses = _usedLicenses ?? JsonConvert.DeserializeObject<List<LicenseInfo>>(Resources.LicenseInfo);
            return _usedLicenses;
        }
    }
}
