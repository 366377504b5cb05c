/*
 * Stores an instance's reports in the vault as one multi-file document. AddMultiFileDocument
 * creates the object with a title and class and sets its named ACL. It then attaches one file for
 * each entry in reports whose content is not blank, checks the object in, and saves a show link on
 * the instance state. Because the title comes from ReportName, both reports and ReportName must be
 * set before that call. AddNewFile uploads files in blocks of at most batchSize bytes.
 */
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Components;
using SolviVio.Configuration;
using MFilesAPI;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Polly;
using System.Xml.Serialization;

namespace CyviRel.BatchProcessor.Helpers.ReportGeneration
{
	public abstract class LoggerBase
	{

		protected Vault vault;
		/// <summary>
		/// Maximum bytes per upload block in AddNewFile. It must be above zero, because at zero the
		/// upload loop never advances.
		/// </summary>
		protected long batchSize;
		/// <summary>
		/// Fixed when the logger is built, so every name from GetReportFileName shares one
		/// timestamp, down to milliseconds.
		/// </summary>
		protected string reportTimestamp;
		protected ReportCriteria reportCriteria;
		protected string configurationName;
		protected static object lockObject = new object();
		protected Dictionary<ReportType, ReportBase> reports;

		public abstract void Reset();

		public abstract void ProduceReport(IInstanceModel instanceModel, bool isEvaluation);

		public string ReportName { get; protected set; }

		public ObjVer ReportReference { get; set; } = null;

		private bool LogRetryMechanismFlagEnabled { get; }

		public LoggerBase(Vault vault, long batchSize, string configurationName, ReportCriteria reportCriteria, bool logRetryMechanismFlagEnabled)
		{
			this.vault = vault;
			this.batchSize = batchSize;
			this.reportCriteria = reportCriteria;
			this.configurationName = configurationName;
			ReportReference = null;
			reportTimestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff");
			LogRetryMechanismFlagEnabled = logRetryMechanismFlagEnabled;
		}

		protected void AddMultiFileDocument(IInstanceModel instanceModel, bool isEvaluation)
		{
			var propertyValues = CreatePropertyValues(reportCriteria.ReportClass);
			// Object type 0 is the built-in document type. The false arguments keep it a
			// multi-file document and leave it checked out, so the ACL and files can be added
			// before the check-in below.
			var reportOvp = vault.ObjectOperations.CreateNewObjectEx(0, propertyValues, null, false, false, null);

			SetNACL(reportOvp);

			foreach (var report in reports)
			{
				var content = report.Value.GenerateReportContent(instanceModel, isEvaluation);
				// A report that returns null, empty or whitespace content gets no file, so the
				// object can end up with no files.
				if (!string.IsNullOrWhiteSpace(content))
					AddNewFile(reportOvp, report.Value.FileName, content, report.Value.FileExtension);
			}



			if (LogRetryMechanismFlagEnabled)
			{
				// Retries the check-in forever at a fixed interval of ReportRetryIntervalSec and
				// logs each failure to the dashboard. The call blocks until the check-in succeeds.
				ReportReference = Policy.Handle<Exception>().WaitAndRetryForever(retryAttempt => TimeSpan.FromSeconds(reportCriteria.ReportRetryIntervalSec),
								(exception, timeSpan) =>
								{
									instanceModel.DashboardData.AddMsg("Error checking in log report. Will try again at "
											+ $"{DateTime.Now.AddSeconds(reportCriteria.ReportRetryIntervalSec)} " + $"{exception.ToString()}");
								}).Execute(() => vault.ObjectOperations.CheckIn(reportOvp.ObjVer).ObjVer);
			}
			else
			{
				try
				{
					ReportReference = vault.ObjectOperations.CheckIn(reportOvp.ObjVer).ObjVer;
				}
				catch (Exception ex)
				{
					// On failure ReportReference keeps its previous value, and the error is only
					// logged.
					instanceModel.DashboardData.AddMsg($"Error checking in log report. {ex}");
				}
			}


			var state = instanceModel.State as InstanceState;
			// The link is built from reportOvp's own ID and version, so it is set even when the
			// check-in failed.
			if (isEvaluation)
				state.EvaluationReportLink = vault.ObjectOperations.GetMFilesURLForObject(reportOvp.ObjVer.ObjID, reportOvp.ObjVer.Version,
																						  false, MFilesURLType.MFilesURLTypeShow);
			else
				state.ScenarioReportLink = vault.ObjectOperations.GetMFilesURLForObject(reportOvp.ObjVer.ObjID, reportOvp.ObjVer.Version,
																						false, MFilesURLType.MFilesURLTypeShow);
		}

		protected void AddNewFile(ObjectVersionAndProperties reportOvp, string fileName, string content, string fileExtension)
		{
			byte[] fileBytes = null;
			using (var memoryStream = new MemoryStream())
			{
				var streamWriter = new StreamWriter(memoryStream);
				streamWriter.Write(content);
				// Flush moves the buffered characters into the stream; without it, ToArray could
				// return fewer bytes.
				streamWriter.Flush();
				memoryStream.Position = 0;
				fileBytes = memoryStream.ToArray();
			}

			long offset = 0;
			long bytesToRead = fileBytes.Length;
			// All blocks share one upload session. For example, 2,500 bytes with batchSize 1,000
			// are sent as 1,000, 1,000 and 500 bytes at offsets 0, 1000 and 2000.
			int uploadId = vault.ObjectFileOperations.UploadFileBlockBegin();
			while (offset < bytesToRead)
			{
				var blockSizeInBytes = (int)Math.Min(batchSize, bytesToRead - offset);
				var dataToUpload = new byte[blockSizeInBytes];
				Array.Copy(fileBytes, offset, dataToUpload, 0, blockSizeInBytes);
				vault.ObjectFileOperations.UploadFileBlock(uploadId, blockSizeInBytes, offset, dataToUpload);

				offset += blockSizeInBytes;
			}

			// The empty file is created only after the upload, and the commit then fills it, with
			// offset equal to the total byte count.
			var objectFile = vault.ObjectFileOperations.AddEmptyFile(reportOvp.ObjVer, fileName, fileExtension);
			vault.ObjectFileOperations.UploadFileCommitEx(uploadId, reportOvp.ObjVer.ObjID, objectFile, offset);
		}

		private PropertyValues CreatePropertyValues(SolviVio.Configuration.MFIdentifier reportClass)
		{
			PropertyValues propertyValues = new PropertyValuesClass();
			var propValue = new PropertyValueClass();

			propValue.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle;
			propValue.TypedValue.SetValue(MFDataType.MFDatatypeText, ReportName);
			// Index -1 appends the value at the end of the collection.
			propertyValues.Add(-1, propValue);

			var classProp = new PropertyValue();
			classProp.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass;
			// The class ID is resolved through the vault when it is configured as a GUID;
			// otherwise the configured numeric ID is used.
			if (reportClass.IsGuid)
				classProp.Value.SetValue(MFDataType.MFDatatypeLookup, vault.ClassOperations.GetObjectClassIDByGUID(reportClass.Guid));
			else
				classProp.Value.SetValue(MFDataType.MFDatatypeLookup, reportClass.ObjID.ID);
			propertyValues.Add(-1, classProp);

			WorkflowHelper.AddWorkflowPropertyIfNecessary(vault, null, null, ref propertyValues);

			return propertyValues;
		}

		private void SetNACL(ObjectVersionAndProperties ovp)
		{
			var namedACLData = reportCriteria.NamedAclData;
			int aclId;
			// The ACL is looked up by GUID first, then by the configured ID, and last by alias.
			if (namedACLData.IsGuid)
				aclId = vault.NamedACLOperations.GetNamedACLIDByGUID(namedACLData.Guid);
			else if (namedACLData.IsIDAvailable)
				aclId = namedACLData.ID;
			else
				aclId = vault.NamedACLOperations.GetNamedACLIDByAlias(namedACLData.Alias);

			vault.ObjectOperations.ChangePermissionsToNamedACL(ovp.ObjVer, aclId, true);
		}

		protected string GetReportFileName(string reportDescription)
		{
			// For example, description Exceptions and configuration Main give Exceptions_Main_
			// followed by the logger's timestamp.
			return reportDescription + "_" + configurationName + "_" + reportTimestamp;
		}

		protected FileVer GetFileVerByName(ObjVer objectVerion, string fileName)
		{
			// The title match ignores case and takes the first hit; the method returns null when
			// no file matches.
			var file = vault.ObjectFileOperations.GetFiles(objectVerion).Cast<ObjectFile>().FirstOrDefault(x =>
				x.Title.Equals(fileName, StringComparison.OrdinalIgnoreCase));
			return file != null ? file.FileVer : null;
		}

		protected string GetFileContent(ObjVer objectVerion, string fileName)
		{
			// Unlike GetFileVerByName, First throws when no file has that title.
			var filever = vault.ObjectFileOperations.GetFiles(objectVerion).Cast<ObjectFile>().First(x =>
				x.Title.Equals(fileName, StringComparison.OrdinalIgnoreCase)).FileVer;
			return vault.ObjectFileOperations.GetTextContentForFile(objectVerion, filever);
		}

		protected bool IsReportConfigValid()
		{
			// The config counts as valid only when criteria exist and custom validation returns no
			// messages.
			return reportCriteria != null && ReportCriteria.RunCustomValidation(reportCriteria).Count() == 0;

		}
	}
}
