/*
 * Contract for batch run settings: an enable switch, execution mode, diagnostic logging, batch
 * size, file-size tracking, report criteria and the time the analysis criteria last changed.
 */
using SolviVio.Configuration;
using System;
using SolviVio.Configuration.AdminConfigurations;
using System.ComponentModel.DataAnnotations;
using SolviVio.Core;
using SolviVio.Common;
using SolviVio;
using CyviRel.BatchProcessor.Helpers;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.JsonAdaptor;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using SolviVio.Configuration.JsonEditor;
using CyviRel.Extensibility.Applications;
using MFilesAPI;
using CyviRel.Extensibility.Framework.Applications;
using System.Security;
using CyviRel.BatchProcessor.Scenarios;

namespace CyviRel.BatchProcessor.Configuration
{
    public interface IBatchConfiguration
    {
        bool Enabled { get; set; }
        DateTime AnalysisCriteriaLastModified { get; set; }
        ExecutionModeType ExecutionMode { get; set; }
        bool EnableDiagnosticLogging { get; set; }
        /// <summary>
        /// TargetConfiguration has only a getter, so callers change target settings through the
        /// returned object rather than by replacing it.
        /// </summary>
        ITargetConfiguration TargetConfiguration { get; }
        bool TrackFileSize { get; set; }
        /// <summary>
        /// BatchSize is a plain int, and nothing here limits its range.
        /// </summary>
        int BatchSize { get; set; }
        ReportCriteria ReportCriteria { get; set; }
    }
}
