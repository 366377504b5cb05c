/*
 * Builds the reports of a discovery run and stores them as files on a new document object in the
 * vault. OutputReport is the entry point: when the model has report data, SaveReportToVault
 * creates the document and attaches files to it. The files are a CSV of the reported objects
 * (GenerateCsv), a text action log (GenerateTxt) and, for scenario runs only, an exceptions CSV.
 * Each file is uploaded in chunks by AddReportFileToObject. The document is then checked in, and
 * its show URL is stored back in the instance state for the run type.
 */
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Components;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using CyviRel.BatchProcessor.Helpers;
using System.Runtime.ExceptionServices;



namespace CyviRel.Discovery.BatchProcessor
{
    public static class DiscoveryExecutionReportGenerator
    {
        /// <summary>
        /// Writes each log entry on its own line ending in CRLF. An entry whose ToString throws is
        /// reported to the dashboard and left out, and the entries after it are still written.
        /// </summary>
        public static string GenerateTxt(IInstanceModel instanceModel)
        {
            InstanceState instanceState = instanceModel.State as InstanceState;

            StringWriter sw = new StringWriter();

            foreach (var logEntry in instanceState.LogDataEntries)
            {
                try
                {
                    sw.Write(logEntry.ToString());
                    sw.Write("\r\n");
                }
                catch (Exception ex)
                {
                    instanceModel.DashboardData.AddMsg("Report generation failed: " + ex.Message, 50);
                }
            }

            return sw.ToString();
        }

        internal static string GenerateCsv(IInstanceModel instanceModel, bool isEvaluation)
        {

            InstanceState instanceState = instanceModel.State as InstanceState;

            var vault = instanceState.Vault;

            vault.ClassOperations.GetAllObjectClasses();
            DiscoveryConfiguration configuration = (DiscoveryConfiguration)instanceModel.Configuration;

            var reportCriteria = configuration.ReportCriteria;

            StringWriter sw = new StringWriter();
            // Evaluation runs report the objects from ObjectIDs, and scenario runs report the
            // objects from ScenarioObjectIDs; only Item1 of each tuple is read here.
            List<Tuple<ObjID, bool>> reportedObjectIds = isEvaluation ? instanceState.ObjectIDs : instanceState.ScenarioObjectIDs;

            // Each row written below must match these 12 columns in order.
            sw.WriteLine("File Location,File Name,File Extension,Generic File Type,File Size,MD5,Duplicate,Created,Last Updated,Last Accessed,Action,Managed or Unmanaged");

            foreach (var objectId in reportedObjectIds)
            {
                
                // The try wraps one object, so a failure is reported to the dashboard and the loop
                // goes on with the next object.
                try
                {
                    ObjID objID = objectId.Item1;
                    // Unmanaged IDs are resolved to a managed ID when the object was promoted.
                    // Details are read from the vault for managed and promoted objects.
                    ObjID managedObjID = objID.IsManaged() ? objID : vault.ExternalObjectOperations.ResolveManagedIDOfPromotedObject(objID);

                    string fileLocation = "";
                    string fileName = "";
                    string fileNameExt = "";
                    string genericFileType = "";
                    string fileSize = "";
                    string createdDate = "";
                    string lastUpdatedDate = "";
                    string itemaction = "";
                    string unmanafed = "";


                    // A nonzero managed ID means details come from the vault's latest version;
                    // otherwise the row is built only from the external repository ID string.
                    if (managedObjID.ID != 0)
                    {
                        ObjectVersionAndProperties objs = vault.ObjectOperations.GetLatestObjectVersionAndProperties(managedObjID, false);
                        
                        if (reportCriteria.HidePii)
                        {
                        fileName = managedObjID.ToString();
                        }
                        else
                        {
                        fileName = objs.VersionData.Title;
                        }
                        // Strips "Title." from the file-system name to leave the extension. For
                        // example, "Plan.docx" with title "Plan" gives "docx".
                        fileNameExt = objs.VersionData.GetNameForFileSystem(false).Replace(objs.VersionData.Title + ".", "");
                        genericFileType = GenericFileType.Lookup(fileNameExt).ToString();
                        // The size is the total of all files of the version, computed by
                        // GetFileSize.
                        fileSize = GetFileSize(objs.VersionData).ToString();
                        // DateTime.ToString() with no format uses the current culture, so the date
                        // text depends on the process locale.
                        createdDate = objs.VersionData.CreatedUtc.ToString();
                        lastUpdatedDate = objs.VersionData.LastModifiedUtc.ToString();
                        // Managed rows leave File Location empty.
                        unmanafed = "MANAGED";
                        }
                        else
                        {
                            // Removes the "file!F:" prefix.
                            string filePath = objID.ExternalRepositoryObjectID.Replace("file!F:", "");

                            // The extension comes from the full external ID, and Path.GetExtension
                            // keeps the leading dot, which is cut off next. For example,
                            // "file!F:C:\Docs\Plan.docx" gives ".docx" and then "docx".
                            fileNameExt = System.IO.Path.GetExtension(objID.ExternalRepositoryObjectID);
                            if (!string.IsNullOrEmpty(fileNameExt))
                            {
                                fileNameExt = fileNameExt.Substring(1);
                            }
                            // Continuing the example, "C:\Docs\Plan.docx" gives "Plan.docx", and
                            // removing ".docx" leaves "Plan". Replace removes every occurrence of
                            // the extension text, not only the trailing one.
                            fileName = System.IO.Path.GetFileName(filePath).Replace("." + fileNameExt, "");
                            // The directory part of the path becomes the location. For a plain
                            // file name this is empty, and "-" is written instead.
                            fileLocation = System.IO.Path.GetDirectoryName(filePath) ?? "";
                            if (fileLocation == "")
                            {
                                fileLocation = "-";
                            }
                            
                            genericFileType = GenericFileType.Lookup(fileNameExt).ToString();
                            // Unmanaged rows leave File Size, Created and Last Updated empty.
                            unmanafed = "UNMANAGED";
                            if (reportCriteria.HidePii)
                            {
                                fileName = objID.ToString();
                            }
                            
                    }


                    sw.Write(ReportHelper.EscapeStringForCsv(fileLocation) + ",");
                    sw.Write(ReportHelper.EscapeStringForCsv(fileName) + ",");
                    sw.Write(ReportHelper.EscapeStringForCsv(fileNameExt) + ",");
                    sw.Write(ReportHelper.EscapeStringForCsv(genericFileType) + ",");
                    sw.Write(ReportHelper.EscapeStringForCsv(fileSize) + ",");
                    // The MD5 and Duplicate columns are written as empty fields.
                    sw.Write(",,");
                    sw.Write(ReportHelper.EscapeStringForCsv(createdDate) + ",");
                    sw.Write(ReportHelper.EscapeStringForCsv(lastUpdatedDate) + ",");
                    // The Last Accessed column is written as an empty field.
                    sw.Write(",");
                    sw.Write(ReportHelper.EscapeStringForCsv(itemaction) + ",");
                    sw.Write(ReportHelper.EscapeStringForCsv(unmanafed));
                    
                    sw.Write("\r\n");
                    
                }
                catch (Exception ex)
                {
                    instanceModel.DashboardData.AddMsg("Report generation failed: " + ex.Message, 50);
                }
            }

            return sw.ToString();
        }


        internal static void OutputReport(IInstanceModel instanceModel, bool isEvaluation)
        {
            // The report document is created only when the model reports data for this run type,
            // so runs with nothing to report add no object to the vault.
            if (instanceModel.HasReportData(isEvaluation))
            {
                DiscoveryConfiguration configuration = (DiscoveryConfiguration)instanceModel.Configuration;
                SaveReportToVault(instanceModel, configuration, isEvaluation);
            }
        }

        /// <summary>
        /// The object is created with its check-in flag set to false. It therefore stays checked
        /// out while its ACL is changed and files are added, and it is checked in only at the end.
        /// The order matters: files and the named ACL must be applied before CheckIn.
        /// </summary>
        internal static void SaveReportToVault(IInstanceModel instanceModel, DiscoveryConfiguration configuration, bool isEvaluation)
        {
            var reportClassIdentifier = configuration.ReportCriteria.ReportClass;

            InstanceState instanceState = (InstanceState)instanceModel.State;

            var vault = instanceState.Vault;

            // One timestamp, in local time and down to milliseconds, is shared by the title and
            // all file names, so the files on one report object carry matching names.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff");
            string reportDescription = "Discovery_" + configuration.DisplayName + "_" + timestamp;

            PropertyValuesClass propertyValues = new PropertyValuesClass();
            PropertyValueClass propertyValue = new PropertyValueClass();

            propertyValue.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle;
            propertyValue.TypedValue.SetValue(MFDataType.MFDatatypeText, reportDescription);
            // Index -1 appends the value to the end of the collection.
            propertyValues.Add(-1, propertyValue);
            var propertyDefValue = new PropertyValueClass();
            propertyDefValue.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass;
            // The report class can be given by GUID, which is resolved through the vault, or
            // directly by object ID.
            if (reportClassIdentifier.IsGuid)
            {
                propertyDefValue.Value.SetValue(MFDataType.MFDatatypeLookup,
                    vault.ClassOperations.GetObjectClassIDByGUID(reportClassIdentifier.Guid));
            }
            else
            {
                propertyDefValue.Value.SetValue(MFDataType.MFDatatypeLookup, reportClassIdentifier.ObjID.ID);
            }

            propertyValues.Add(-1, propertyDefValue);

            var objVersAndProps =
                vault.ObjectOperations.CreateNewObjectEx(
                    (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument,
                    propertyValues,
                    null, false, false, null);

            var acl = configuration.ReportCriteria.NamedAclData;
            int namedAclId;
            // The named ACL is resolved in this order: by GUID, then by a stored ID, then by
            // alias.
            if (acl.IsGuid)
            {
                namedAclId = vault.NamedACLOperations.GetNamedACLIDByGUID(acl.Guid);
            }
            else if (acl.IsIDAvailable)
            {
                namedAclId = acl.ID;
            }
            else
            {
                namedAclId = vault.NamedACLOperations.GetNamedACLIDByAlias(acl.Alias);
            }

            vault.ObjectOperations.ChangePermissionsToNamedACL(objVersAndProps.ObjVer, namedAclId, true);

            string reportFileName = BuildReportFileName(isEvaluation ? "EvaluationReport" : "ScenarioReport", configuration.DisplayName, timestamp);
            var reportCsvContent = GenerateCsv(instanceModel, isEvaluation);
            AddReportFileToObject(instanceModel, vault, objVersAndProps, reportFileName, reportCsvContent, "csv");

            string actionLogFilename = BuildReportFileName("ActionLog", configuration.DisplayName, timestamp);
            string actionLogContent = GenerateTxt(instanceModel);
            AddReportFileToObject(instanceModel, vault, objVersAndProps, actionLogFilename, actionLogContent, "txt");

            // The exceptions CSV is built from the errors recorded during the scenario; evaluation
            // runs get no such file.
            if (!isEvaluation)
            {
                string exceptionCsvFilename = BuildReportFileName("Exceptions", configuration.DisplayName, timestamp);
                var exceptionCsvContent = ReportHelper.GenerateExceptionCsv(instanceState.ErrorsDuringScenario);
                AddReportFileToObject(instanceModel, vault, objVersAndProps, exceptionCsvFilename, exceptionCsvContent, "csv");
            }

            vault.ObjectOperations.CheckIn(objVersAndProps.ObjVer);

            // The show URL uses the version number returned at creation and is stored in the state
            // field for this run type.
            if (isEvaluation)
            {
                instanceState.EvaluationReportLink =
                vault.ObjectOperations.GetMFilesURLForObject(
                    objVersAndProps.ObjVer.ObjID, objVersAndProps.ObjVer.Version, false, MFilesURLType.MFilesURLTypeShow);
            }
            else
            {
                instanceState.ScenarioReportLink =
                vault.ObjectOperations.GetMFilesURLForObject(
                    objVersAndProps.ObjVer.ObjID, objVersAndProps.ObjVer.Version, false, MFilesURLType.MFilesURLTypeShow);
            }
        }

        /// <summary>
        /// Joins the parts with underscores, for example "ActionLog", "Cfg" and timestamp T give
        /// "ActionLog_Cfg_T". The extension is not part of the name and is passed separately to
        /// AddEmptyFile.
        /// </summary>
        private static string BuildReportFileName(string reportDescription, string configurationName,  string timestamp)
        {
            return reportDescription + "_" + configurationName + "_" + timestamp;
        }

        /// <summary>
        /// Uploads the report content as a new file of the given object.
        /// </summary>
        /// <param name="instanceModel">The instance model holding the configuration.</param>
        /// <param name="vault">The vault.</param>
        /// <param name="ovp">The object that receives the file.</param>
        /// <param name="reportName">The file name without extension.</param>
        /// <param name="reportContent">The report content.</param>
        /// <param name="extension">The file extension.</param>
        internal static void AddReportFileToObject(
            IInstanceModel instanceModel,
            Vault vault,
            ObjectVersionAndProperties ovp,
            string reportName,
            string reportContent,
            string extension)
        {
            byte[] fileBytes = null;

            // StreamWriter over a stream with no encoding given writes UTF-8 without a byte order
            // mark.
            using (var csvStream = new System.IO.MemoryStream())
            {
                using (var csvWriter = new System.IO.StreamWriter(csvStream))
                {
                    csvWriter.Write(reportContent);
                    csvWriter.Flush();

                    // Copy to the output stream.
                    csvStream.Position = 0;
                    // ToArray runs after Flush and before the writer is disposed, so it holds the
                    // whole content.
                    fileBytes = csvStream.ToArray();
                }
            }

            long index = 0;
            var totalLength = fileBytes.Length;

            var uploadId = vault.ObjectFileOperations.UploadFileBlockBegin();

            var uploadBatchSize = ((DiscoveryConfiguration)instanceModel.Configuration).ReportCriteria.UploadBatchSizeInBytes;
            // Sends the bytes in blocks of at most UploadBatchSizeInBytes, each placed at its
            // offset. For example, 2500 bytes with a batch size of 1000 go as 1000, 1000 and 500
            // bytes at offsets 0, 1000 and 2000. Empty content sends no block and commits a size
            // of 0.
            while (index < totalLength)
            {
                var chunkSize = (int)Math.Min(uploadBatchSize, totalLength - index);

                var chunkBytes = new byte[chunkSize];
                Array.Copy(fileBytes, index, chunkBytes, 0, chunkSize);

                vault.ObjectFileOperations.UploadFileBlock(uploadId, chunkSize, index, chunkBytes);
                index += chunkSize;
            }

            // The uploaded blocks are committed into this new empty file, and index, now equal to
            // the total length, is passed as the file size.
            var fileVersion = vault.ObjectFileOperations.AddEmptyFile(ovp.ObjVer, reportName, extension);

            vault.ObjectFileOperations.UploadFileCommitEx(uploadId, ovp.ObjVer.ObjID, fileVersion, index);
        }

        /// <summary>
        /// Gets the file size.
        /// </summary>
        /// <param name="objectVersion">The object version.</param>
        internal static long GetFileSize(ObjectVersion objectVersion)
        {
            // When Files is null the result is 0; otherwise the logical sizes of all files are
            // added up.
            var files = objectVersion.Files;
            long totalSize = 0;

            if (files != null)
            {
                foreach (ObjectFile file in files)
                {
                    totalSize += file.LogicalSizeEx.Size;
                }
            }

            return totalSize;
        }


    }
}
