/*
 * Builds action command IDs from ribbon command names and lists the accepted names, each paired
 * with a confirmation text or null; only Restart has a text.
 */
using System.Collections.Generic;

namespace CyviRel.BatchProcessor.Helpers
{
    public static class CommandHelper
    {
        /// <summary>
        /// Example: "Play" gives "ActionPlayCmd"; the name is not checked against the known
        /// commands.
        /// </summary>
        public static string GetActionCommand(string command)
        {
            return "Action" + command + "Cmd";
        }

        /// <summary>
        /// Used to validate that values specified for selections from the ribbon are valid
        /// </summary>
        public static Dictionary<string, string> DiscoveryConfiguredCommands { get; } = new Dictionary<string, string>
        {
            { "Play",    null },
            { "Pause",   null},
            { "Restart",   "You are about to restart the content analysis. Select OK to continue."},
            { "Start",   null },
            { "DryRun",  null},
            { "Stop",    null },
            { "Refresh", null },
        };
    }
}
