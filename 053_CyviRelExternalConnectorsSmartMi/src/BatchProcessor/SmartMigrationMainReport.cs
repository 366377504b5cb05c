/*
 * Builds a CSV report of the objects handled by an evaluation or migration run, one row per object
 * ID taken from the migration instance state. Managed objects are read from the vault for title,
 * file type, size and timestamps. For unmanaged objects, name, extension and folder are parsed
 * from their external repository ID. The checksum and duplicate columns come from the state's
 * checksum dictionaries, and migration runs add an Object ID column.
 */
using CyviRel.BatchProcessor;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.Helpers.ReportGeneration;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor
{
    /// <summary>
    /// Report that lists the files of an evaluation or migration run as CSV.
    /// </summary>
    public class SmartMigrationMainReport : ReportBase
    {
        /// <summary>
        /// When true, the name column shows PII protected in every row instead of the title or file
        /// name.
        /// </summary>
        private bool hidePii;
        /// <summary>
        /// Only evaluation runs read this; when it is false, evaluation rows keep Duplicate as
        /// false even when a checksum is found.
        /// </summary>
        private bool skipDuplicates;
        /// <summary>
        /// The twelve columns match, in order, the twelve field writes per row; migration runs
        /// append Object ID.
        /// </summary>
        private string header = "File Location,File Name,File Extension,Generic File Type,File Size,MD5,Duplicate,Created,Last Updated,Last Accessed,Action,Managed or Unmanaged";

        #region Constructor
        public SmartMigrationMainReport(bool hidePii, bool skipDuplicates, Func<string, string> nameBuilder)
        {
            this.hidePii = hidePii;
            this.skipDuplicates = skipDuplicates;
            // GenerateReportContent later prefixes this name with the run type.
            this.FileName = nameBuilder("Report");
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Generates the CSV content of the report from the state of the given instance.
        /// </summary>
        /// <param name="instanceModel"></param>
        /// <returns></returns>
        public override string GenerateReportContent(IInstanceModel instanceModel, bool isEvaluation)
        {
            // Both run words are removed before the prefix is added, so repeated calls do not
            // stack prefixes. For example, MigrationReport.csv becomes EvaluationReport.csv for an
            // evaluation.
            this.FileName = (isEvaluation ? "Evaluation" : "Migration") + this.FileName.Replace("Evaluation", "").Replace("Migration", "");

            var state = (MigrationInstanceState)instanceModel.State;
            var vault = state.Vault;

            var writer = new StringWriter();
            // Each entry pairs an ObjID (Item1) with a flag (Item2) that is written as MANAGED or
            // UNMANAGED.
            var rows = isEvaluation ? state.ObjectIDs : state.MigratedObjectIDs;
            var reportHeader = header;
            if (!isEvaluation)
            {
                reportHeader += ",Object ID";
            }

            writer.WriteLine(reportHeader);

            foreach (var objId in rows)
            {
                ObjID resolvedGenericId = null;
                try
                {
                    // A managed ID is used as it is. An unmanaged one is resolved to the managed
                    // ID of its promoted object; if that fails, the state logs it and
                    // resolvedGenericId stays null.
                    resolvedGenericId = objId.Item1.IsManaged() ?
                        objId.Item1 :
                        vault.ExternalObjectOperations.ResolveManagedIDOfPromotedObject(objId.Item1);
                }
                catch (Exception ex)
                {
                    state.LogDataEntries.Add(
                        new LogData("Report generation: Could resolve managed id.", objId.Item1));
                }

                var path = "";
                var name = "";
                var extension = "";
                var genericFileType = "";
                var fileSize = "";
                var checksum = "";
                var duplicatesHashed = "false";
                var createdUtc = "";
                var lastModifiedUtc = "";
                var accessedUtc = "";
                var migrationStatus = "";
                var managedStatus = "";

                // Only managed objects with a nonzero ID are read from the vault, and only this
                // branch fills size and timestamps. All other IDs go to the path parsing below.
                if (objId.Item1.IsManaged() && resolvedGenericId.ID != 0)
                {
                    ObjectVersionAndProperties latestGenericObject = null;

                    try
                    {
                        latestGenericObject = vault.ObjectOperations.GetLatestObjectVersionAndProperties(resolvedGenericId, false, false);
                    }
                    catch (Exception ex)
                    {
                        state.LogDataEntries.Add(
                            new LogData("Report generation: Could not get latest object version from the server. ", objId.Item1));
                    }

                    if (this.hidePii)
                    {
                        name = "PII protected";
                    }
                    else
                    {
                        name = latestGenericObject.VersionData.Title;
                    }

                    // The extension comes from the file system name, not the title, and its
                    // leading dot is dropped, so report.PDF gives PDF.
                    extension = Path.GetExtension(latestGenericObject.VersionData.GetNameForFileSystem(false));

                    if (!string.IsNullOrEmpty(extension))
                    {
                        extension = extension.Substring(1);
                    }

                    genericFileType = Components.GenericFileType.Lookup(extension).ToString();
                    fileSize = ObjectTypeUtilities.GetFileSize(latestGenericObject.VersionData).ToString();
                    createdUtc = latestGenericObject.VersionData.CreatedUtc.ToString();
                    lastModifiedUtc = latestGenericObject.VersionData.LastModifiedUtc.ToString();
                    managedStatus = objId.Item2 ? "MANAGED" : "UNMANAGED";
                }
                else
                {
                    // For example, if the ID after the removed prefix is docs\report.pdf, the
                    // extension is pdf, the name report and the path docs. An ID without a folder
                    // gets the path -.
                    var originalPathName = objId.Item1.ExternalRepositoryObjectID.Replace("file!F:",
                    "");
                    var filePath = Path.GetFileName(originalPathName);
                    extension = Path.GetExtension(originalPathName);
                    if (!string.IsNullOrEmpty(extension))
                    {
                        extension = extension.Substring(1);
                    }

                    name = filePath.Replace($".{extension}", "");

                    path = originalPathName.Replace(name, "")
                        .Replace($".{extension}", "").TrimEnd('\\');

                    if (string.IsNullOrEmpty(path))
                    {
                        path = "-";
                    }

                    genericFileType = Components.GenericFileType.Lookup(extension).ToString();
                    managedStatus = objId.Item2 ? "MANAGED" : "UNMANAGED";
                    if (hidePii)
                    {
                        name = "PII protected";
                    }
                }

                // CheckSums is searched first, then VaultCheckSums. A default KeyValuePair means
                // no set holds the object, which leaves the checksum empty and Duplicate false.
                var duplicateEntry = state.CheckSums.FirstOrDefault(o => o.Value.Contains(objId.Item1));
                if (duplicateEntry.Equals(default(KeyValuePair<Tuple<long, long>, HashSet<ObjID>>)))
                {
                    duplicateEntry = state.VaultCheckSums.FirstOrDefault(o => o.Value.Contains(objId.Item1));
                }

                if (!duplicateEntry.Equals(default(KeyValuePair<Tuple<long, long>, HashSet<ObjID>>)))
                {
                    // The key's two numbers are joined as text, so (12, 345) gives 12345.
                    checksum = duplicateEntry.Key.Item1 + duplicateEntry.Key.Item2.ToString();
                    if (isEvaluation)
                    {
                        if (skipDuplicates)
                        {
                            var checkSumCount = 0;
                            if (state.CheckSums.ContainsKey(duplicateEntry.Key))
                            {
                                checkSumCount += state.CheckSums[duplicateEntry.Key].Count;
                            }

                            if (state.VaultCheckSums.ContainsKey(duplicateEntry.Key))
                            {
                                checkSumCount += state.VaultCheckSums[duplicateEntry.Key].Count;
                            }

                            // The count includes this object's own entry, so only a count above
                            // one means another object has the same checksum.
                            duplicatesHashed = checkSumCount > 1 ? "true" : "false";
                        }
                    }
                    else
                    {
                        // Migration rows count duplicates whatever skipDuplicates is set to, using
                        // the key found in the evaluation dictionaries.
                        var checkSumCount = 0;
                        // The sizes are read from the Migration dictionaries, whose sets also
                        // hold this object's own entry.
                        if (state.MigrationCheckSums.ContainsKey(duplicateEntry.Key))
                        {
                            checkSumCount += state.MigrationCheckSums[duplicateEntry.Key].Count;
                        }

                        if (state.VaultMigrationCheckSums.ContainsKey(duplicateEntry.Key))
                        {
                            checkSumCount += state.VaultMigrationCheckSums[duplicateEntry.Key].Count;
                        }

                        duplicatesHashed = checkSumCount > 1 ? "true" : "false";
                    }
                }

                // The Action column depends only on the run type, not on the object.
                migrationStatus = isEvaluation ? "MIGRATE" : "MIGRATED";

                // Each field passes through ReportHelper.EscapeStringForCsv and every field but
                // the last is followed by a comma, which keeps the rows aligned with the header.
                writer.Write(ReportHelper.EscapeStringForCsv($"{path}") + ",");
                writer.Write(ReportHelper.EscapeStringForCsv($"{name}") + ",");
                writer.Write(ReportHelper.EscapeStringForCsv($"{extension}") + ",");
                writer.Write(ReportHelper.EscapeStringForCsv($"{genericFileType}") + ",");
                writer.Write(ReportHelper.EscapeStringForCsv($"{fileSize}") + ",");
                writer.Write(ReportHelper.EscapeStringForCsv($"{checksum}") + ",");
                writer.Write(ReportHelper.EscapeStringForCsv($"{duplicatesHashed}") + ",");
                writer.Write(ReportHelper.EscapeStringForCsv($"{createdUtc}") + ",");
                writer.Write(ReportHelper.EscapeStringForCsv($"{lastModifiedUtc}") + ",");
                writer.Write(ReportHelper.EscapeStringForCsv($"{accessedUtc}") + ",");
                writer.Write(ReportHelper.EscapeStringForCsv($"{migrationStatus}") + ",");
                writer.Write(ReportHelper.EscapeStringForCsv($"{managedStatus}"));

                if (!isEvaluation)
                {
                    // For an unmanaged object, the resolved ID written here is that of its
                    // promoted managed object.
                    writer.Write($",{ReportHelper.EscapeStringForCsv(resolvedGenericId.ID.ToString())}");
                }

                // Environment.NewLine ends each row, matching the WriteLine used for the header.
                writer.Write(Environment.NewLine);
            }

            return writer.ToString();
        }
        #endregion Methods
    }
}
