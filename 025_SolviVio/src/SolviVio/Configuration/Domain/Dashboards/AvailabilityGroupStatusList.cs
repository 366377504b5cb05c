/*
 * Builds a dashboard list of per-server health reports read from machine named values in the
 * vault. In those values, each name is a host name and each value is a JSON-serialized
 * VaultApplicationHealthReport. A host is kept only if it appears among the vault's server
 * attachments. The current server is skipped unless excludeCurrent is false. GenerateList is the
 * public entry point to the protected constructor.
 */
using System.Linq;
using MFilesAPI;
using Newtonsoft.Json;

namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// Composed of entries in the form of M-Files.Multiserver.AG.Status.[configuration key] where the value
    /// is the status report 
    /// </summary>
    public class AvailabilityGroupStatusList
        : DashboardList
    {
        public static DashboardList GenerateList(Vault vault, string configKey, string listTitle = "Availability Group Health Status", bool excludeCurrent = true)
        {
            return new AvailabilityGroupStatusList(vault, configKey, listTitle, excludeCurrent);
        }

        protected AvailabilityGroupStatusList(Vault vault, string configKey, string listTitle = "Availability Group Health Status", bool excludeCurrent = true)
        {
            this.Title = listTitle;
            this.ID = "availability-group-health-status";
            var vaultAttachments = vault.GetVaultServerAttachments().Cast<VaultServerAttachment>();
            // First throws if no attachment is marked current, even when excludeCurrent is false.
            var currentServer = vaultAttachments.First(v => v.IsCurrent);
            var namedValues = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFMachineNamedValue, $"M-Files.Multisever.AG.Status.{configKey}");

            foreach(string hostName in namedValues.Names)
            {
                if(excludeCurrent && hostName == currentServer.HostName)
                {
                    continue;
                }
                // Skips entries for hosts that are not attached to this vault.
                if(!vaultAttachments.Any(x => x.HostName == hostName))
                {
                    continue;
                }

                // An entry throws if it is not a string, fails to deserialize, or deserializes to
                // null; the empty catch drops it silently, so the list may end with fewer items or
                // none.
                try
                {
                    var healthReport = JsonConvert.DeserializeObject<VaultApplicationHealthReport>(namedValues[hostName] as string);
                    var item = new DashboardListItem() { ID = "health-report-" + hostName, Title = $"{hostName} {healthReport.ServerID}", StatusSummary = healthReport.StatusSummary };
                    if(healthReport.StatusSummary != null && !string.IsNullOrEmpty(healthReport.StatusSummary.Description))
                    {
                        item.InnerContent = new DashboardText(healthReport.StatusSummary.Description);
                    }
                    this.Items.Add(item);
                }
                catch
                {

                }
            }
        }
    }
}
