/*
 * Holds the values the evaluation panel template reads: the loading spinner's CSS and visibility,
 * the status circle's class, the action buttons and the keyed evaluation messages.
 */
using System;
using System.Collections.Generic;
using CyviRel.BatchProcessor.PageRender.Models;

namespace Discovery.PageRender.Models
{
    public class EvaluationPanelModel
    {
        /// <summary>
        /// The query number is drawn once per instance from 1 to 9,999,999, so each model carries
        /// its own gif URL, such as "img/loading.gif?rnd=4821".
        /// </summary>
        public string SpinnerStyle { get; } = @"background: url('img/loading.gif?rnd=" + new Random().Next(1,10000000) + @"') no-repeat center; margin: auto; width: 90%; height: 100px; text-align: center;";
        public string CircleClass { get; set; }
        /// <summary>
        /// Starts as an empty list, so the template can iterate it without a null check.
        /// </summary>
        public List<ActionButtonModel> ActionButtons { get; set; } = new List<ActionButtonModel>();
        public bool ShowSpinner { get; set; }
        public string SpinnerMessage { get; set; }
        public Dictionary<string, string> EvaluationMessages { get; set; }
    }
}
