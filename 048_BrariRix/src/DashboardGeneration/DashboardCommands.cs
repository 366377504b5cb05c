/*
 * Static factories for the dashboard commands shown on the summary list: selecting an instance's
 * node by its domain id, removing an instance, and adding a new connection.
 */
using BrariRix.DataStructures;
using SolviVio.Configuration.Domain.Dashboards;

namespace BrariRix.DashboardGeneration
{
    public static class DashboardCommands
    {
        public static DashboardCommand SelectConfiguration(ConnectionStatus connection)
        {
            return DashboardHelper.CreateSelectConfigurationNodeCommand(connection.DomainId);
        }

        public static DashboardCommand RemoveConfiguration(ConnectionStatus connection)
        {
            // The command id embeds the instance id, e.g. instance "abc" gives
            // "RemoveConfiguration_abc".
            return DashboardHelper.CreateDomainCommand("Remove", $"RemoveConfiguration_{connection.InstanceId}", "");
        }

        public static DashboardCommand AddConfiguration()
        {
            return DashboardHelper.CreateDomainCommand("Add Connection", "AddConfiguration", "");
        }
    }
}
