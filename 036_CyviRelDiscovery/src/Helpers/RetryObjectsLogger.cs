/*
 * Records objects that need a retry as CSV rows in a file in the temp folder. The file is named
 * per scenario and per day, and rows are written only when the configuration enables it. Each
 * LogRetryObject call formats one row, adds it to a buffer and appends the buffer to the file
 * straight away. The buffer is cleared only after a write succeeds, so a row from a failed write
 * stays buffered and is written again with the next successful call. Callers get null when the
 * write succeeds or nothing is logged, and an error message string when the write fails.
 */
namespace CyviRel.Discovery.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using CyviRel.Discovery.BatchProcessor.Configuration;
    using Newtonsoft.Json;
    using MFilesAPI;
    using CyviRel.BatchProcessor.Components;
    using System.Text;

    public class RetryObjectsLogger
    {
        private static readonly string fileHeader = "Date,Object ID,Type,Version,Repository,Property IDs";
        private readonly StringBuilder textToWrite = new StringBuilder();
        public bool EnableRetryObjectsToFileLogging { get; } = false;
        public string LogFilePath { get; } = null;

        public RetryObjectsLogger(DiscoveryConfiguration configuration, string discoveryScenarioName)
        {
            // The file name includes only the date, so every run of the same scenario on one day
            // appends to one file, and a new day starts a new file.
            string fileName = string.Format("Discovery_{0}_RetryObjects_{1:yyyy_MM_dd}.csv", discoveryScenarioName, DateTime.Now);
            LogFilePath = Path.Combine(Path.GetTempPath(), fileName);

            EnableRetryObjectsToFileLogging = configuration.EnableRetryObjectsToFileLogging;
        }

        public string LogRetryObject(ObjVer objVer, List<PropertyValue> changedPropertyValues)
        {
            if (objVer != null && EnableRetryObjectsToFileLogging)
            {
                var logEntryLine = new StringBuilder();
                logEntryLine.Append(GetLogEntryLine(objVer, changedPropertyValues));

                textToWrite.Append(logEntryLine);

                return WriteToFile();
            }

            return null;
        }

        private string WriteToFile()
        {
            try
            {
                lock (LogFilePath)
                {
                    // The header is written only when the file does not exist yet, so later
                    // appends add rows only.
                    if (!File.Exists(LogFilePath))
                    {
                        File.AppendAllText(LogFilePath, fileHeader + Environment.NewLine);
                    }

                    File.AppendAllText(LogFilePath, textToWrite.ToString());
                    textToWrite.Clear();
                }
            }
            catch (Exception ex)
            {
                // The exception is turned into a returned message instead of being thrown, and the
                // unwritten buffer is kept.
                return "Cannot write retry objects into a file. Message=" + ex.Message;
            }

            return null;
        }

        private static StringBuilder GetLogEntryLine(ObjVer objVer, List<PropertyValue> changedPropertyValues)
        {
            var result = new StringBuilder();

            result.Append(ReportHelper.EscapeStringForCsv(DateTime.Now.ToString()));

            // Managed objects fill Object ID, Type and Version and leave Repository empty.
            // Unmanaged objects put the external ID in Object ID, leave Type and Version empty and
            // fill Repository.
            if (objVer.ObjID.IsManaged())
            {
                result.Append(',');
                result.Append(ReportHelper.EscapeStringForCsv(objVer.ID.ToString()));
                result.Append(',');
                result.Append(ReportHelper.EscapeStringForCsv(objVer.Type.ToString()));
                result.Append(',');
                result.Append(ReportHelper.EscapeStringForCsv(objVer.Version.ToString()));
                result.Append(',');
            }
            else
            {
                result.Append(',');
                result.Append(ReportHelper.EscapeStringForCsv(objVer.ObjID.ExternalRepositoryObjectID));
                result.Append(',');
                result.Append(',');
                result.Append(',');
                result.Append(ReportHelper.EscapeStringForCsv(objVer.ObjID.ExternalRepositoryName));
            }

            // This comma opens the last column, Property IDs; for a null or empty list that column
            // stays empty.
            result.Append(',');

            if (changedPropertyValues != null && changedPropertyValues.Count > 0)
            {
                // The property definition IDs are joined with commas and passed to
                // EscapeStringForCsv as one value, so they fill one CSV field.
                result.Append(ReportHelper.EscapeStringForCsv(string.Join(",", changedPropertyValues.Select(propertyValue => propertyValue.PropertyDef))));
            }

            result.AppendLine();

            return result;
        }
    }
}
