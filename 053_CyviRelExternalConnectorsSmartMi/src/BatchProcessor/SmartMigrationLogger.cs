/*
 * Writes report files for a smart migration instance on top of LoggerBase. The constructor passes
 * the batch size, display name, report criteria and a flagged-feature switch to the base class,
 * then names the report and registers a main report and an errors report. Reset starts a new
 * report under a fresh timestamped name. ProduceReport writes a multi-file document only when the
 * run has finished and has data.
 */
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.Helpers.ReportGeneration;
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;
using CyviRel.Extensibility.Applications;
using MFilesAPI;
using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor
{
    public class SmartMigrationLogger : LoggerBase
    {
        /// <summary>
        /// Read once from the configuration; InitializeReportList reuses it on every Reset.
        /// </summary>
        bool skipDuplicates;
        public SmartMigrationLogger(Vault vault, SmartMigrationMultiConfiguration configuration, IApplicationContext applicationContext)
            : base(vault, configuration.BatchSize, configuration.DisplayName, configuration.ReportCriteria, new ApplicationFlaggedFeatures(applicationContext).V54770_Log_Retry_Mechanism)
        {
            skipDuplicates = configuration.MigrationConfiguration.SkipDuplicates;
            this.ReportName = GetReportFileName("SmartMigration");

            InitializeReportList();
        }

        public override void Reset()
        {
            ReportReference = null;
            // Timestamp is taken to the millisecond, so resets within the same second still get
            // different names.
            reportTimestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff");
            this.ReportName = GetReportFileName("SmartMigration");
            InitializeReportList();
        }

        public override void ProduceReport(IInstanceModel instanceModel, bool isEvaluation = false)
        {
            lock (lockObject)
            {
                var state = instanceModel as MigrationInstanceModel;

                // Both checks use the same evaluation flag, so evaluation and migration results
                // are judged separately.
                if (!state.IsFinished(isEvaluation) || !state.HasReportData(isEvaluation)) return;

                AddMultiFileDocument(instanceModel, isEvaluation);
            }
        }

        private void InitializeReportList()
        {
            // Replaces the whole report set, so nothing from an earlier report carries over after
            // Reset.
            reports = new Dictionary<ReportType, ReportBase>
            {
                { ReportType.MainReport, new SmartMigrationMainReport(reportCriteria.HidePii, skipDuplicates, GetReportFileName) },
                { ReportType.ErrorRepot, new ErrorsReport(GetReportFileName) }
            };
        }
    }
}
