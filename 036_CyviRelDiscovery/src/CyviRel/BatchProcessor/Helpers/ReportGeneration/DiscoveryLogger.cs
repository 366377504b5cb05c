using System;
using System.Collections.Generic;
using System.IO;
using CyviRel.BatchProcessor.Components;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using MFilesAPI;
using CyviRel.Extensibility.Applications;
using Polly;

namespace CyviRel.BatchProcessor.Helpers.ReportGeneration
{
    /// <summary>
    /// Writes discovery results into report files attached to a single vault object; each report
    /// type maps to one file on that object.
    /// </summary>
    public class DiscoveryLogger : LoggerBase
    {
        private bool isRetryListEnabled;
        private readonly IApplicationContext applicationContext;

        /// <summary>
        /// The retry flag passed to the base comes from the application feature flags, while the
        /// retry list report comes from the discovery configuration; the two are independent.
        /// </summary>
        public DiscoveryLogger(Vault vault, DiscoveryConfiguration configuration, IApplicationContext applicationContext)
            : base(vault,
                configuration.BatchSize,
                configuration.DisplayName,
                configuration.ReportCriteria,
                new ApplicationFlaggedFeatures(applicationContext).V54770_Log_Retry_Mechanism)
        {
            // Name must be set before the report list is built, because each report derives its
            // file name through GetReportFileName.
            ReportName = GetReportFileName("Discovery");
            isRetryListEnabled = configuration.EnableRetryObjectsToFileLogging;
            InitializeReportList(isRetryListEnabled);
            this.applicationContext = applicationContext;
        }

        public override void ProduceReport(IInstanceModel instanceModel, bool isEvaluation)
        {
            if (!IsReportConfigValid()) return; // If not enough configuration is defined, do nothing.

            if (!instanceModel.HasReportData(isEvaluation)) return; // If there is nothing in the UI, do nothing.

            // At this point we know there is some data to log.
            AddMultiFileDocument(instanceModel, isEvaluation);
        }

        /// <summary>
        /// Resets the report state so that a new report is started.
        /// </summary>
        public override void Reset()
        {
            ReportReference = null;
            // A new timestamp makes the next report name differ from the previous one, so a reset
            // never appends to the old report.
            reportTimestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff");
            ReportName = GetReportFileName("Discovery");
            // Rebuilding the dictionary discards any entries stored locally while no report object
            // existed.
            InitializeReportList(isRetryListEnabled);
        }

        /// <summary>
        /// Adds the provided string content to the appropriate report file. File is identified by the report type.
        /// Note: if reference to object is null, we will store the text content until the report is created.
        /// </summary>
        /// <param name="instanceModel">Batch Processor instance context.</param>
        /// <param name="reportType">Desired report type. For instance: Main Report, Action Log, Errors, etc.</param>
        /// <param name="data">Content of the indicated Report.</param>
        public void AddDataToReport(IInstanceModel instanceModel, ReportType reportType, object data)
        {
            // Report types not registered in InitializeReportList are silently ignored, e.g.
            // RetryList when retry logging is off.
            if (!reports.TryGetValue(reportType, out ReportBase report))
                return;

            // Until the report object exists, entries are buffered in the report instead of being
            // written to the vault.
            if (ReportReference == null) // Store content until object for report is created.
            {
                report.StoreEntryLocally(data);
                return;
            }

            // Get the required file to add the message.
            ObjectVersion obj = vault.ObjectOperations.CheckOut(ReportReference.ObjID);
            // Properties are read after checkout so the file lookup uses the checked-out version.
            ObjectVersionAndProperties objOVP = vault.ObjectOperations.GetObjectVersionAndProperties(obj.ObjVer, false);
            try
            {
                // The file is replaced rather than edited: old content is read, the file removed,
                // and a new file written with the old content plus the new entry.
                var file = GetFileVerByName(objOVP.ObjVer, report.FileName);
                var content = GetFileContent(ReportReference, report.FileName);
                obj = vault.ObjectFileOperations.RemoveFile(obj.ObjVer, file);
                // Removing a file creates a new object version, so the version and properties must
                // be fetched again before adding the file.
                objOVP = vault.ObjectOperations.GetObjectVersionAndProperties(obj.ObjVer, false);
                AddNewFile(objOVP, report.FileName, content + report.ConvertToLogEntry(data), report.FileExtension);
            }
            catch (Exception exception)
            {
                // On failure the checkout is undone so the earlier report content is kept.
                instanceModel.DashboardData.AddMsg(exception.ToString());
                try
                {
                    vault.ObjectOperations.UndoCheckout(obj.ObjVer);
                }
                catch (Exception undoException)
                {
                    instanceModel.DashboardData.AddMsg($"Error undoing checkout of log report. {undoException}");
                }
                return;
            }

            if (new ApplicationFlaggedFeatures(applicationContext).V54770_Log_Retry_Mechanism)
            {
                // With the feature on, check-in is retried forever at the configured interval; if
                // the vault never accepts it, this call never returns.
                ReportReference = Policy.Handle<Exception>().WaitAndRetryForever(
                    retryAttempt => TimeSpan.FromSeconds(reportCriteria.ReportRetryIntervalSec),
                    (exception, timeSpan) => instanceModel.DashboardData.AddMsg("Error checking in log report. Will try again at " +
                                                                       $"{DateTime.Now.AddSeconds(reportCriteria.ReportRetryIntervalSec)} " +
                                                                       $"{exception}")).Execute(() => vault.ObjectOperations.CheckIn(objOVP.ObjVer).ObjVer);
            }
            else
            {
                // Without retries a failed check-in leaves ReportReference unchanged and only
                // reports the error on the dashboard.
                try
                {
                    ReportReference = vault.ObjectOperations.CheckIn(objOVP.ObjVer).ObjVer;
                }
                catch (Exception exception)
                {
                    instanceModel.DashboardData.AddMsg($"Error checking in log report. {exception}");
                }
            }
        }

        /// <summary>
        /// Initializes the map that stores the list of desired reports to produce (e.g. main report, error report).
        /// </summary>
        /// <param name="retryLogEnabled">State of report retry mechanism.</param>
        private void InitializeReportList(bool retryLogEnabled)
        {
            // A fresh dictionary replaces, and does not merge with, any previous report set.
            reports = new Dictionary<ReportType, ReportBase>();
            reports.Add(ReportType.ActionLog, new ActionLogReport(GetReportFileName));
            reports.Add(ReportType.MainReport, new DiscoveryMainReport(reportCriteria.HidePii, GetReportFileName));
            reports.Add(ReportType.ErrorsReport, new ErrorsReport(GetReportFileName));

            if (retryLogEnabled)
                reports.Add(ReportType.RetryList, new RetryListReport(GetReportFileName));
        }
    }

    /// <summary>
    /// Generates the Report content for a scenario. Includes:
    /// - File Path, File Name,File extension, File Size (in bytes), Creation/Modified/Accessed Times
    /// </summary>
    public class DiscoveryMainReport : ReportBase
    {
        private bool hidePii;

        /// <summary>
        /// The file name is built once here and later prefixed in GenerateReportContent.
        /// </summary>
        public DiscoveryMainReport(bool hidePii, Func<string, string> nameBuilder)
        {
            this.hidePii = hidePii;
            FileName = nameBuilder("Report");
        }
        private static readonly string header = $"File Location,File Name,File Extension,Generic File Type,File Size,Created,Last Updated,Last Accessed,Managed or Unmanaged";

        // This method creates the file with extra rows.
        public override string GenerateReportContent(IInstanceModel instanceModel, bool isEvaluation)
        {
            // Append Evaluation or Scenario to the report name.
            FileName = (isEvaluation ? "Evaluation" : "Scenario") + FileName
                .Replace("Evaluation", "")
                .Replace("Scenario", "");

            // The cast assumes the instance state is an InstanceState; any other type gives null
            // and the next line throws.
            InstanceState state = instanceModel.State as InstanceState;
            Vault vault = state.Vault;

            StringWriter sw = new StringWriter();

            // Add objects to the discovery report file.
            List<Tuple<ObjID, bool>> set = isEvaluation ? state.ObjectIDs : state.ScenarioObjectIDs;

            // Add the header.
            sw.WriteLine(header);

            // Add discovery objects to the report log file.
            foreach (var objIdFileTuple in set)
            try
            {
                // For unmanaged file: LocationWithoutFileSeparatorAtEnd
                // For managed file: ""
                var id = objIdFileTuple.Item1;
                // Promoted external objects are resolved to their managed ID; an ID of 0 means no
                // managed counterpart was found.
                ObjID resolvedObjId = id.IsManaged() ? id : vault.ExternalObjectOperations.ResolveManagedIDOfPromotedObject(id);
                string fileLocation = "";
                string fileName = "";
                string fileExtension = "";
                string genericFileTypeName = "";
                string fileSize = "";
                string created = "";
                string lastUpdated = "";
                string lastAccessed = "";
                string file_status = "";

                // Objects that are managed or promoted and resolve to a nonzero ID are read from
                // the vault; everything else is parsed from its external path.
                if (resolvedObjId.ID != 0) // Managed or promoted files only
                {
                    ObjectVersionAndProperties ovp = vault.ObjectOperations.GetLatestObjectVersionAndProperties(resolvedObjId, false, false);
                    string title = ovp.VersionData.Title;
                    fileName = hidePii ? "PII protected" : title;

                    string nameForFileSystem = ovp.VersionData.GetNameForFileSystem(false);

                    // Strips the title and its dot from the file system name, e.g. "Plan.docx"
                    // with title "Plan" gives "docx".
                    fileExtension = nameForFileSystem.Replace(title + ".", "");
                    genericFileTypeName = GenericFileType.Lookup(fileExtension).ToString();
                    fileSize = GetFileSize(ovp.VersionData).ToString();
                    created = ovp.VersionData.CreatedUtc.ToString();
                    lastUpdated = ovp.VersionData.LastModifiedUtc.ToString();

                    file_status = "MANAGED";
                }
                else // Unmanaged files only
                {
                    // The external ID has its prefix removed so the rest can be treated as a file
                    // path.
                    string path = id.ExternalRepositoryObjectID.Replace("file!F:", "");
                    string filenameWithExtension = Path.GetFileName(path);
                    fileExtension = Path.GetExtension(path);
                    // Path.GetExtension returns "" when there is no extension, so the dot is only
                    // stripped when one exists.
                    if (!string.IsNullOrEmpty(fileExtension))
                        fileExtension = fileExtension.Substring(1); // Remove the "dot"

                    // Removes the extension from the name, e.g. "a.txt" gives "a"; every
                    // occurrence of ".txt" is removed, not just the last one.
                    fileName = filenameWithExtension.Replace($".{fileExtension}", "");
                    // GetDirectoryName returns null for a root or empty path, and "-" is used when
                    // no directory remains.
                    fileLocation = (Path.GetDirectoryName(path) ?? "").TrimEnd('\\');

                    if (string.IsNullOrEmpty(fileLocation))
                        fileLocation = "-";

                    genericFileTypeName = GenericFileType.Lookup(fileExtension).ToString();
                    file_status = "UNMANAGED";
                    // For unmanaged files PII is hidden after parsing, so the extension and type
                    // stay visible.
                    if (hidePii) fileName = "PII protected";
                }

                // Column order must match the header; there are nine fields per row, the last
                // without a trailing comma.
                sw.Write($"{ReportHelper.EscapeStringForCsv(fileLocation)},");
                sw.Write($"{ReportHelper.EscapeStringForCsv(fileName)},");
                sw.Write($"{ReportHelper.EscapeStringForCsv(fileExtension)},");
                sw.Write($"{ReportHelper.EscapeStringForCsv(genericFileTypeName)},");
                sw.Write($"{ReportHelper.EscapeStringForCsv(fileSize)},");
                sw.Write($"{ReportHelper.EscapeStringForCsv(created)},");
                sw.Write($"{ReportHelper.EscapeStringForCsv(lastUpdated)},");
                sw.Write($"{ReportHelper.EscapeStringForCsv(lastAccessed)},");
                sw.Write(ReportHelper.EscapeStringForCsv(file_status));
                sw.Write("\r\n");
            }
            catch (Exception exception)
            {
                // Errors are caught per row, so a failing object is skipped and the remaining rows
                // are still written.
                instanceModel.DashboardData.AddMsg("Report generation failed: " + exception.Message);
            }
            
            return sw.ToString();
        }
    }

}
