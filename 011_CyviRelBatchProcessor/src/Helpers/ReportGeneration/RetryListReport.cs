/*
 * Builds the CSV of objects to retry. Callers pass Tuple<ObjVer, List<PropertyValue>> values to
 * StoreEntryLocally, and each becomes one cached row. GenerateReportContent returns the header
 * plus the cache and then clears it, so each report holds only the rows added since the previous
 * one. Evaluation runs return null and leave the cache untouched.
 */
using CyviRel.BatchProcessor.Components;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CyviRel.BatchProcessor.Helpers.ReportGeneration
{
	public class RetryListReport : ReportBase
	{
		private static readonly string header = "Date,Object ID,Type,Version,Repository,Property IDs";

		public RetryListReport(Func<string, string> nameBuilder)
		{
			FileName = nameBuilder("RetryObjects");
		}

		public override string GenerateReportContent(IInstanceModel instanceModel, bool isEvaluation)
		{
			if (isEvaluation)
				return null;

			// The header alone is never blank, so every scenario report gets this file even when
			// there are no rows.
			StringBuilder builder = new StringBuilder(header + Environment.NewLine);

			if (cachedContent.Length > 0)
			{
				builder.Append(cachedContent.ToString());
				cachedContent.Clear();
			}

			return builder.ToString();
		}

		public override string ConvertToLogEntry(object data)
		{
			// Any other data type yields an empty string and adds nothing to the cache.
			if (data is Tuple<ObjVer, List<PropertyValue>> param)
				return GetLogEntryLine(param.Item1, param.Item2).ToString();
			else
				return string.Empty;
		}

		private StringBuilder GetLogEntryLine(ObjVer objVer, List<PropertyValue> changedPropertyValues)
		{
			StringBuilder sb = new StringBuilder(ReportHelper.EscapeStringForCsv(DateTime.Now.ToString()));

			// Managed objects fill ID, type and version, while external ones fill ID and
			// repository, so both layouts keep six columns.
			if (objVer.ObjID.IsManaged())
			{
				sb.Append(',');
				sb.Append(ReportHelper.EscapeStringForCsv(objVer.ID.ToString()));
				sb.Append(',');
				sb.Append(ReportHelper.EscapeStringForCsv(objVer.Type.ToString()));
				sb.Append(',');
				sb.Append(ReportHelper.EscapeStringForCsv(objVer.Version.ToString()));
				sb.Append(',');
			}
			else
			{
				sb.Append(',');
				sb.Append(ReportHelper.EscapeStringForCsv(objVer.ObjID.ExternalRepositoryObjectID));
				sb.Append(',');
				sb.Append(',');
				sb.Append(',');
				sb.Append(ReportHelper.EscapeStringForCsv(objVer.ObjID.ExternalRepositoryName));
			}

			sb.Append(',');

			if ((changedPropertyValues != null) && (changedPropertyValues.Count > 0))
				sb.Append(ReportHelper.EscapeStringForCsv(string.Join(",", changedPropertyValues.Select(a => a.PropertyDef))));


			sb.AppendLine();

			return sb;
		}
	}
}
