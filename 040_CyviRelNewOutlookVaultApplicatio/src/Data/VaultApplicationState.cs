using System;
using System.Collections.Generic;
using CyviRel.NewOutlook.VaultApplication.Util.Enums;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    /// <summary>
    /// State the application keeps in memory between requests for its dashboards.
    /// </summary>
    public static class VaultApplicationState
    {
        public static bool FaConfigurationUpdated { get; set; }

        public static List<Tuple<ConfigurationState, string>> FaConfigurationStates { get; set; }

        public static bool OutlookCorsAddInSettingsFound { get; set; }
    }
}
