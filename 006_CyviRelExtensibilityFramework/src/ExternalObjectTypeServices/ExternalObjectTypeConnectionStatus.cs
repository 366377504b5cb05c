/*
 * Describes one connection instance for the dashboards by pairing its instance and domain IDs with
 * its configuration and validation findings. The display name and status are derived from the
 * configuration on every read rather than stored. A null configuration is treated as an error
 * state, not as a disabled one.
 */
using System.Collections.Generic;
using CyviRel.Extensibility.Framework.ExternalObjectTypes;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypeServices
{
    public class ExternalObjectTypeConnectionStatus
    {
        internal string InstanceId { get; private set; }

        internal string DomainId { get; private set; }

        internal ExternalObjectTypeConfiguration Configuration { get; private set; }

        internal List<ValidationFinding> Findings { get; private set; }

        /// <summary>
        /// False when there is no configuration, so a missing configuration never reads as enabled.
        /// </summary>
        internal bool Enabled
        {
            get
            {
                if (Configuration == null)
                    return false;
                return Configuration.Enabled;
            }
        }

        internal string Name
        {
            get
            {
                // Falls back to InstanceId when the display name is null, empty or only
                // whitespace. For example, DisplayName "  " yields the instance ID.
                var name = Configuration?.DisplayName;
                if (string.IsNullOrWhiteSpace(name))
                    return InstanceId;
                return name;
            }
        }

        internal DomainStatus Status
        {
            // The checks run in a set order: no configuration gives Error, then a disabled
            // configuration gives Disabled, otherwise Enabled. This getter never produces Running.
            get
            {
                if (Configuration == null)
                    return DomainStatus.Error;
                if (!Enabled)
                    return DomainStatus.Disabled;
                else
                    return DomainStatus.Enabled;
            }
        }

        internal bool IsRunning
        {
            get
            {
                // Since Status never returns Running, this is true exactly when a configuration
                // exists and is enabled.
                var status = Status;
                if (status == DomainStatus.Enabled || status == DomainStatus.Running)
                    return true;
                return false;
            }
        }

        internal ExternalObjectTypeConnectionStatus(
            string instance,
            string domainID,
            ExternalObjectTypeConfiguration configuration,
            List<ValidationFinding> findings)
        {
            InstanceId = instance;
            DomainId = domainID;
            Configuration = configuration;
            Findings = findings;
        }
    }
}
