using System.Collections.Generic;
using CyviRel.NewOutlook.VaultApplication.Configuration;
using CyviRel.NewOutlook.VaultApplication.Data.EmailPropertyMappings;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    /// <summary>
    /// The settings the Outlook add-in reads from the application.
    /// </summary>
    public class ClientConfigurationsResponse
    {
        public bool TitleDatePrefixEnabled { get; set; }

        public ClientLogLevel ClientLogLevel { get; set; }

        public List<EmailClass> EmailClasses { get; set; }

        public List<FieldMapping> EmailFieldMappings { get; set; }

        public string Version { get; set; }

        public string ApplicationAuthorizationClientId { get; set; }

        public bool OboFlowEnabled { get; set; }

        public DefaultUserSettings DefaultUserSettings { get; set; }

        /// <summary>
        /// An email class with the properties the add-in asks the user for.
        /// </summary>
        public class EmailClass
        {
            public int ClassId { get; set; }

            public List<int> Properties { get; set; }

            public List<int> MandatoryProperties { get; set; }
        }
    }
}
