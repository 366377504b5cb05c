/*
 * Holds one configured instance's summary card: its identifiers, name, state flags, scenario and
 * evaluation status, progress counts and error text. It also derives the command name used to
 * remove the instance.
 */
using System;

namespace Discovery.PageRender.Models
{
    public class SummaryInstanceModel
    {
        /// <summary>
        /// Same randomized spinner CSS as the panel models, but at 50% width.
        /// </summary>
        public string SpinnerStyle { get; } = @"background: url('img/loading.gif?rnd=" + new Random().Next(1,10000000) + @"') no-repeat center; margin: auto; width: 50%; height: 100px; text-align: center;";
        public bool Enabled { get; set; }
        public bool Removable { get; set; }
        public string InstanceId { get; set; }
        public string DomainId { get; set; }
        public string InstanceName { get; set; }
        public string CircleClass { get; set; }
        /// <summary>
        /// Parses InstanceId on every read, so a null or non-GUID value throws here. The "N" format
        /// writes 32 hex digits without hyphens, so "00000000-0000-0000-0000-000000000001" gives
        /// "RemoveConfiguration_00000000000000000000000000000001".
        /// </summary>
        public string RemoveCommand => "RemoveConfiguration_" + Guid.Parse(InstanceId).ToString("N");
        public string ReportLink { get; set; }
        public string ScenarioDescription { get; set; }
        public bool RunIndefinitely { get; set; }
        public bool Idle { get; set; }
        public bool ActiveScenario { get; set; }
        public bool IsEvaluation { get; set; }
        public string EvaluationStatus { get; set; }
        public bool ShowEvaluationSpinner { get; set; }
        /// <summary>
        /// These counts and the rate are kept as strings, so the template shows them exactly as the
        /// caller formatted them.
        /// </summary>
        public string ProcessedCount { get; set; }
        public string ModificationsCount { get; set; }
        public string ProgressRate { get; set; }
        public bool ShowScenarioSpinner { get; set; }
        public string Error { get; set; }
    }
}
