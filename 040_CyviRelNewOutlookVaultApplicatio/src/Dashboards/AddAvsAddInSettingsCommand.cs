using System;
using CyviRel.NewOutlook.VaultApplication.Util;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;

namespace CyviRel.NewOutlook.VaultApplication.Dashboards
{
    /// <summary>
    /// Dashboard command that adds the add-in settings the Outlook add-in needs.
    /// </summary>
    internal class AddAvsAddInSettingsCommand : CustomDomainCommand
    {
        public const string CommandId = "cmdAddAvsAddInSettings";

        public static AddAvsAddInSettingsCommand Create()
        {
            var cmd = new AddAvsAddInSettingsCommand()
            {
                ID = CommandId,
                DisplayName = "Add Add-in Settings",
                Blocking = true,
            };
            // Assigned after construction because the handler is an instance method of cmd, which
            // the initializer cannot reference.
            cmd.Execute = cmd.AddSettings;
            return cmd;
        }

        private ILogger Logger { get; } = LogManager.GetLogger(typeof(AddAvsAddInSettingsCommand));

        public void AddSettings(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            // A failure is logged and shown to the user rather than thrown, and the dashboard is
            // refreshed only on success.
            try
            {
                AvsHelper.AddAddInSettings(context.Vault.NamedValueStorageOperations);
                clientOps.RefreshDashboard();
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Failed to add the add-in settings.");
                clientOps.ShowMessage($"Failed to add the add-in settings: {e.Message}");
            }
        }
    }
}
