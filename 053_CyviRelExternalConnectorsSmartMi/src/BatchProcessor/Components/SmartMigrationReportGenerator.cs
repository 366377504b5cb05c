/*
 * Builds CSV reports for a migration instance and stores them as a new document in the vault.
 * OutputReport checks that the run is finished and has report data, then SaveReportToVault creates
 * a checked-out document object with name, class and named ACL. It calls AddReportFileToObject for
 * the main report and, on a migration run, again for the exceptions report. Each call renders CSV
 * text, uploads its bytes in blocks and attaches them as a csv file, after which the object is
 * checked in and its URL is stored on the state. Every method casts the instance's State and
 * Configuration to the migration-specific types, so those must be what the instance holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.Components;
using SolviVio.Common;
using SolviVio.Configuration;
using MFilesAPI;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components
{
    internal static class SmartMigrationReportGenerator
    {
        /// <summary>
        /// Emits one row per entry of the selected ID list; each tuple's Item1 is the object ID and
        /// Item2 picks the MANAGED or UNMANAGED label. Values are gathered first and written only
        /// at the end of the loop body, so a lookup that throws leaves no partial row.
        /// </summary>
        internal static string GenerateCsv(MigrationInstanceModel instanceModel, bool isEvaluation)
        {
            MigrationInstanceState state = (MigrationInstanceState)instanceModel.State;
            Vault vault = state.Vault;
            vault.ClassOperations.GetAllObjectClasses();
            var configuration = (SmartMigrationMultiConfiguration )instanceModel.Configuration;
            var reportCriteria = configuration.ReportCriteria;

            StringWriter csvWriter = new StringWriter();

            // An evaluation reports every object the run found; a migration run reports only the
            // objects that were actually migrated.
            List<Tuple<ObjID, bool>> objIDs = isEvaluation
                ? state.ObjectIDs
                : state.MigratedObjectIDs;

            // Twelve columns; the writes at the end of the loop must keep exactly this order.
            csvWriter.WriteLine(
                "File Location," +
                "File Name," +
                "File Extension," +
                "Generic File Type," +
                "File Size," +
                "MD5," +
                "Duplicate," +
                "Created," +
                "Last Updated," +
                "Last Accessed," +
                "Action," +
                "Managed or Unmanaged"
                );

            foreach (Tuple<ObjID, bool> objId in objIDs)
            {                               
                try
                {
                    // Promoted external objects are resolved to their managed ID; managed IDs are
                    // used as they are.
                    ObjID managedId = objId.Item1.IsManaged() ?
                        objId.Item1 :
                        vault.ExternalObjectOperations.ResolveManagedIDOfPromotedObject(objId.Item1);

                    string fileLocation = "";
                    string fileName = "";
                    string fileExt = "";
                    string genericFileType = "";
                    string fileSize = "";
                    string fileMd5 = "";
                    string isDuplicate = "false";
                    string createdDate = "";
                    string modifiedDate = "";
                    string lastAccessed = "";
                    string action = "";
                    string managedOrUnmanaged = "";

                    // The vault is read only for a managed ID with a non-zero ID; every other
                    // entry is described from its external repository path instead.
                    if (objId.Item1.IsManaged() && managedId.ID != 0)
                    {
                        // Get object
                        ObjectVersionAndProperties ovAndProps = vault.ObjectOperations.
                            GetLatestObjectVersionAndProperties(managedId, false, false);

                        // Create csv
                        if (reportCriteria.HidePii)
                            fileName = managedId.ToString();
                        else
                            fileName = ovAndProps.VersionData.Title;

                        // The extension comes from the file-system name and loses its dot, so
                        // "report.pdf" gives ".pdf" and then "pdf"; a name without an extension
                        // leaves the column empty.
                        fileExt = Path.GetExtension(ovAndProps.VersionData.GetNameForFileSystem(false));
                        if (!string.IsNullOrEmpty(fileExt))
                        {
                            fileExt = fileExt.Substring(1);
                        }
                        genericFileType = GenericFileType.Lookup(fileExt).ToString();

                        fileSize = ObjectTypeUtilities.GetFileSize(ovAndProps.VersionData).ToString();
                        createdDate = ovAndProps.VersionData.CreatedUtc.ToString();
                        modifiedDate = ovAndProps.VersionData.LastModifiedUtc.ToString();
                        managedOrUnmanaged = objId.Item2 ? "MANAGED" : "UNMANAGED";
                    }
                    else
                    {
                        // Handle unmanaged version
                        string fileNameWithExt = Path.GetFileName(objId.Item1.ExternalRepositoryObjectID.Replace("file!F:", ""));
                        // Example: an external ID of "file!F:\docs\a.txt" gives extension "txt",
                        // name "a" and location "\docs" once the "file!F:" prefix is stripped.
                        fileExt = Path.GetExtension(objId.Item1.ExternalRepositoryObjectID);
                        if (!string.IsNullOrEmpty(fileExt))
                        {
                            fileExt = fileExt.Substring(1);
                        }
                        fileName = fileNameWithExt.Replace("." + fileExt, "");
                        // GetDirectoryName can return null, for instance for a root path, and the
                        // fallback keeps the column empty.
                        fileLocation = Path.GetDirectoryName(objId.Item1.ExternalRepositoryObjectID.Replace("file!F:", "")) ?? "";
                        genericFileType = GenericFileType.Lookup(fileExt).ToString();

                        managedOrUnmanaged = objId.Item2 ? "MANAGED" : "UNMANAGED";
                        // With PII hidden, the name becomes the string form of the whole tuple
                        // entry rather than the path-derived name.
                        if (reportCriteria.HidePii)
                            fileName = objId.ToString();
                    }

                    // Get check sum info once
                    KeyValuePair<Tuple<long, long>, HashSet<ObjID>> md5 = state.CheckSums
                        .FirstOrDefault(o => o.Value.Contains(objId.Item1));
                    // FirstOrDefault on key/value pairs yields a pair with null key and value when
                    // nothing matches, so comparing with default detects "not found" and moves the
                    // search from CheckSums to VaultCheckSums.
                    if (md5.Equals(default(KeyValuePair<Tuple<long, long>, HashSet<ObjID>>)))
                    {
                        md5 = state.VaultCheckSums
                        .FirstOrDefault(o => o.Value.Contains(objId.Item1));
                    }

                    // Objects with no checksum in either map keep an empty MD5 column and a
                    // "false" duplicate flag.
                    if (!(md5.Equals(default(KeyValuePair<Tuple<long, long>, HashSet<ObjID>>))))
                    {
                        // The two halves of the checksum key are joined as decimal text with no
                        // separator, so a key of (12, 345) is written as "12345".
                        fileMd5 = md5.Key.Item1.ToString() + md5.Key.Item2.ToString();

                        if (isEvaluation)
                        {
                            // In an evaluation the duplicate flag is computed only when
                            // SkipDuplicates is set; otherwise it stays "false".
                            if (configuration.MigrationConfiguration.SkipDuplicates)
                            {
                                int dupeCout = 0;
                                // Sizes of the sets under the same checksum in both maps are
                                // added: one object in CheckSums and one in VaultCheckSums gives 2
                                // and marks the row "true", while a lone object gives 1 and stays
                                // "false".
                                if (state.CheckSums.ContainsKey(md5.Key))
                                    dupeCout += state.CheckSums[md5.Key].Count;
                                if (state.VaultCheckSums.ContainsKey(md5.Key))
                                    dupeCout += state.VaultCheckSums[md5.Key].Count;
                                isDuplicate = dupeCout > 1 ? "true" : "false";
                            }
                        }
                        else
                        {
                            // A migration run counts duplicates in the migration checksum maps and
                            // does so regardless of SkipDuplicates.
                            int dupeCout = 0;
                            if (state.MigrationCheckSums.ContainsKey(md5.Key))
                                dupeCout += state.MigrationCheckSums[md5.Key].Count;
                            if (state.VaultMigrationCheckSums.ContainsKey(md5.Key))
                                dupeCout += state.VaultMigrationCheckSums[md5.Key].Count;
                            isDuplicate = dupeCout > 1 ? "true" : "false";
                        }
                    }   
                    
                    action = isEvaluation ? "MIGRATE" : "MIGRATED";

                    // Every field goes through CSV escaping so commas or quotes in names and paths
                    // cannot shift columns.
                    csvWriter.Write(ReportHelper.EscapeStringForCsv(fileLocation) + ",");
                    csvWriter.Write(ReportHelper.EscapeStringForCsv(fileName) + ",");
                    csvWriter.Write(ReportHelper.EscapeStringForCsv(fileExt) + ",");
                    csvWriter.Write(ReportHelper.EscapeStringForCsv(genericFileType) + ",");
                    csvWriter.Write(ReportHelper.EscapeStringForCsv(fileSize) + ",");
                    csvWriter.Write(ReportHelper.EscapeStringForCsv(fileMd5) + ",");
                    csvWriter.Write(ReportHelper.EscapeStringForCsv(isDuplicate) + ",");
                    csvWriter.Write(ReportHelper.EscapeStringForCsv(createdDate) + ",");
                    csvWriter.Write(ReportHelper.EscapeStringForCsv(modifiedDate) + ",");
                    csvWriter.Write(ReportHelper.EscapeStringForCsv(lastAccessed) + ",");
                    csvWriter.Write(ReportHelper.EscapeStringForCsv(action) + ",");
                    csvWriter.Write(ReportHelper.EscapeStringForCsv(managedOrUnmanaged));
                    csvWriter.Write(Environment.NewLine);
                }
                catch (Exception ex)
                {
                    // A failure for one object becomes a dashboard message and the loop carries on
                    // with the next object.
                    instanceModel.DashboardData.AddMsg("Report generation failed: " + ex.Message, 50);                   
                }
            }
            return csvWriter.ToString();
        }

        /// <summary>
        /// Writes nothing unless the run is finished and has report data for the requested mode.
        /// </summary>
        internal static void OutputReport
            (MigrationInstanceModel instanceModel, bool isEvaluation)
        {
            if (instanceModel.IsFinished(isEvaluation) &&
                instanceModel.HasReportData(isEvaluation))
            {
                var configuration = (SmartMigrationMultiConfiguration)instanceModel.Configuration;
                SaveReportToVault(instanceModel, configuration, isEvaluation);
            }
        }

        internal static void SaveReportToVault(MigrationInstanceModel instanceModel, SmartMigrationMultiConfiguration configuration, bool isEvaluation)
        {
            //Create Vault entry
            MFIdentifier clsIdentifier = configuration.ReportCriteria.ReportClass;
            MigrationInstanceState state = (MigrationInstanceState)instanceModel.State;
            Vault vault = state.Vault;
            // One local-time timestamp with milliseconds is shared by the object name and both
            // file names, so they can be matched to each other.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff");
            string objName = "SmartMigration_" + configuration.DisplayName + "_" + timestamp;

            PropertyValues propValues = new PropertyValues();
            PropertyValue nameOrTitle = new PropertyValue();
            nameOrTitle.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle;
            nameOrTitle.TypedValue.SetValue(MFDataType.MFDatatypeText, objName);

            // Index -1 appends the value to the end of the collection.
            propValues.Add(-1, nameOrTitle);
            
            PropertyValue classProp = new PropertyValue();
            classProp.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass;

            //If no ID is included but the Guid is check it to get the ID
            if (clsIdentifier.IsGuid)
            {
                classProp.Value.SetValue(MFDataType.MFDatatypeLookup, vault.ClassOperations.GetObjectClassIDByGUID(clsIdentifier.Guid));
            }
            else
            {
                classProp.Value.SetValue(MFDataType.MFDatatypeLookup, clsIdentifier.ObjID.ID);
            }


            propValues.Add(-1, classProp);

            // The document is created with no files and left checked out, which lets the report
            // files be added before the later check-in.
            ObjectVersionAndProperties objVerAndProp = vault.ObjectOperations.CreateNewObjectEx((int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, propValues, null, false, false, null);

            // The named ACL is found by GUID first, then by a numeric ID, and otherwise by alias.
            MFIdentifier aclIdentifier = configuration.ReportCriteria.NamedAclData;
            int aclID;
            if (aclIdentifier.IsGuid)
            {
                
                aclID = vault.NamedACLOperations.GetNamedACLIDByGUID(aclIdentifier.Guid);
            }
            else if (aclIdentifier.IsIDAvailable)
            {
                aclID = aclIdentifier.ID;
            }
            else
            {
                aclID = vault.NamedACLOperations.GetNamedACLIDByAlias(aclIdentifier.Alias);
            }

            vault.ObjectOperations.ChangePermissionsToNamedACL(objVerAndProp.ObjVer, aclID, true);

            // The main file name says whether it holds an evaluation or a migration report; both
            // forms reuse the display name and timestamp.
            string ReportName =  isEvaluation ? "EvaluationReport_" + configuration.DisplayName + "_" + timestamp : "MigrationReport_" + configuration.DisplayName + "_" + timestamp;
            AddReportFileToObject(instanceModel, vault, objVerAndProp, ReportName, isEvaluation, false);

            //For migration run, we'll also upload the exception report
            string exceptionReport = "Exceptions_" + configuration.DisplayName + "_" + timestamp;
            // Exceptions are uploaded only after a migration run; an evaluation gets the main
            // report alone.
            if (!isEvaluation)
            {
                AddReportFileToObject(instanceModel, vault, objVerAndProp, exceptionReport, isEvaluation, true);
            }

            // Check-in comes after every file is attached, since adding files needs the object
            // checked out.
            vault.ObjectOperations.CheckIn(objVerAndProp.ObjVer);

            // The link goes to the evaluation field or the scenario field of the state, matching
            // the kind of run.
            if (isEvaluation)
            {
                state.EvaluationReportLink = vault.ObjectOperations.GetMFilesURLForObject(objVerAndProp.ObjVer.ObjID, objVerAndProp.ObjVer.Version);
            }
            else
            {
                state.ScenarioReportLink = vault.ObjectOperations.GetMFilesURLForObject(objVerAndProp.ObjVer.ObjID, objVerAndProp.ObjVer.Version);
            }
        }

        /// <summary>
        /// Renders the chosen CSV into memory, uploads it in blocks of UploadBatchSizeInBytes and
        /// attaches it to the checked-out object under the given name with a csv extension.
        /// </summary>
        internal static void AddReportFileToObject(MigrationInstanceModel instanceModel, Vault vault, ObjectVersionAndProperties ovp, string reportName, bool isEvaluation, bool isException)
        { 
            //Breaking it up read/ write file byte array
            Byte[] fileArray = null;
            var configuration = (SmartMigrationMultiConfiguration)instanceModel.Configuration;
            var reportCriteria = configuration.ReportCriteria;
            MigrationInstanceState state = (MigrationInstanceState)instanceModel.State;

            using (var fileBytes = new MemoryStream())
            {
                // StreamWriter over a bare stream encodes the text as UTF-8.
                TextWriter writer = new StreamWriter(fileBytes);
                if (isException && !isEvaluation)
                {
                    writer.Write(GenerateExceptionCsv(state.ErrorsDuringScenario));
                }
                else
                {
                    writer.Write(GenerateCsv(instanceModel, isEvaluation));
                }                    
                // Flushing pushes the writer's buffered characters into the memory stream; without
                // it the copied bytes could be incomplete.
                writer.Flush();
                fileBytes.Position = 0;
                fileArray = fileBytes.ToArray();
            }                            
            
            long i = 0;
            long fileSize = fileArray.Length;
            var uploadId = vault.ObjectFileOperations.UploadFileBlockBegin();                                          
            long blockSize = reportCriteria.UploadBatchSizeInBytes;

            // Example: 10 bytes with a block size of 4 upload blocks of 4, 4 and 2 bytes at
            // offsets 0, 4 and 8. An empty report skips the loop and commits size 0. The block
            // size has to be positive for the offset to advance.
            while (i < fileSize)
            {
                // The last block is cut to the bytes that remain, so no block reads past the end
                // of the array.
                var currentBlockSize = (int)Math.Min(blockSize, fileSize - i);
                var blockBytes = new Byte[currentBlockSize];
                Array.Copy(fileArray, i, blockBytes, 0, currentBlockSize);

                vault.ObjectFileOperations.UploadFileBlock(uploadId, currentBlockSize, i, blockBytes);

                i += currentBlockSize;
            }
            
            // The empty file entry is filled when the commit joins the uploaded blocks into it,
            // using the total byte count.
            var fileVersion = vault.ObjectFileOperations.AddEmptyFile(ovp.ObjVer, reportName, "csv");
            vault.ObjectFileOperations.
                UploadFileCommitEx(uploadId, ovp.ObjVer.ObjID, fileVersion, fileSize); 
        }

        /// <summary>
        /// The errors of a migration as CSV: a header and one row of object ID and message for each.
        /// </summary>
        private static string GenerateExceptionCsv(Dictionary<ObjID, Exception> errors)
        {
            // The header is followed by CRLF, and every data row ends the same way.
            var csv = new System.Text.StringBuilder("Object ID,Exception\r\n");
            foreach (var error in errors)
            {
                // Only the numeric object ID is written, with no type; the exception message is
                // escaped because it may contain commas or line breaks.
                csv.Append(error.Key.ID.ToString() + "," + ReportHelper.EscapeStringForCsv(error.Value.Message) + "\r\n");
            }

            return csv.ToString();
        }
    }
}
