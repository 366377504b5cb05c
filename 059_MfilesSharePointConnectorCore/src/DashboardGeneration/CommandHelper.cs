/*
 * Holds the dashboard's configured command names, each mapped to null. It builds action command
 * identifiers by wrapping a name, so "Stop" becomes "ActionStopCmd".
 */
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.DashboardGeneration
{
    public static class CommandHelper
    {
        public static Dictionary<string, string> SharePointConnectorConfiguredCommands { get; }
            = new Dictionary<string, string>
            {
                { "Evaluate", null },
                { "Stop", null },
            };

        public static string GetActionCommand(string command)
        {
            return "Action" + command + "Cmd";
        }
    }
}
