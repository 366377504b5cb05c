using System.Collections.Generic;
using CyviRel.AIVaultAppFramework.Models;

namespace CyviRel.BatchProcessor.PageRender.Models
{
    /// <summary>A button of a dashboard panel: its label, style class and the command it runs.</summary>
    public class ActionButtonModel
    {
        public string Class { get; set; }
        public string Command { get; set; }
        public string Label { get; set; }
    }

    /// <summary>The progress bar of a scenario panel.</summary>
    public class ProgressBarModel
    {
    }

    /// <summary>The debug panel.</summary>
    public class DebugPanelModel
    {
    }

    /// <summary>The configuration panel: its status icon and the configuration notes by heading.</summary>
    public class ConfigPanelModel
    {
        public string CircleClass { get; set; }
        public Dictionary<string, string> ConfigurationContent { get; set; }
    }

    /// <summary>The metrics panel: its title and the formatted values of each metric.</summary>
    public class MetricsPanelModel
    {
        public string Title { get; set; }
        public Dictionary<string, List<string>> FormattedMetrics { get; set; }
    }

    /// <summary>The log panel: the dashboard's latest log entries.</summary>
    public class LogPanelModel
    {
        public string Title { get; } = "Log Messages (Sorted From Newest to Oldest)";
        public IList<LogEntry> Logs { get; set; }
    }

    /// <summary>The cluster panel: which task queues each server of the vault has registered.</summary>
    public class ClusterStatusModel
    {
        public string CircleClass { get; set; }
        public string CurrentServerGuid { get; set; }
        public Dictionary<string, bool> CurrentNodeStatuses { get; set; }
        public Dictionary<string, Dictionary<string, bool>> OtherNodesStatuses { get; set; }
    }
}
