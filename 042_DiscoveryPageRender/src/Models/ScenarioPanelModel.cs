/*
 * Holds the values the scenario panel template reads: its description, action buttons, progress
 * bar, spinner, discovery messages and error text. Flags decide which of the progress bar and
 * spinner are shown and whether an evaluation is active.
 */
using System;
using System.Collections.Generic;
using CyviRel.BatchProcessor.PageRender.Models;

namespace Discovery.PageRender.Models
{
    public class ScenarioPanelModel
    {
        /// <summary>
        /// Same random cache-busting spinner CSS as the evaluation panel, at 90% width.
        /// </summary>
        public string SpinnerStyle { get; } = @"background: url('img/loading.gif?rnd=" + new Random().Next(1,10000000) + @"') no-repeat center; margin: auto; width: 90%; height: 100px; text-align: center;";
        public string CircleClass { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Has no default, unlike EvaluationPanelModel, so it stays null unless the caller assigns
        /// a list.
        /// </summary>
        public List<ActionButtonModel> ActionButtons { get; set; }
        /// <summary>
        /// Defaults to an empty instance, so the progress bar values can be read even when
        /// ShowProgressBar is false.
        /// </summary>
        public ProgressBarModel ProgressBarModel { get; set; } = new ProgressBarModel();
        public Dictionary<string, string> DiscoveryMessages { get; set; }
        public bool ShowProgressBar { get; set; }
        public bool ShowSpinner { get; set; }
        public bool EvaluationActive { get; set; }
        public string Error { get; set; }
    }
}
