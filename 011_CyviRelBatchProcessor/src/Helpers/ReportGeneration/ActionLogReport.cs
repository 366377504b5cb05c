/*
 * Produces the text action-log file for an instance report, writing each state log entry on its
 * own CRLF-terminated line. With no entries it returns an empty string, so the logger attaches no
 * file.
 */
using CyviRel.BatchProcessor.Components;
using MFilesAPI;
using System;
using System.IO;

namespace CyviRel.BatchProcessor.Helpers.ReportGeneration
{
	public class ActionLogReport : ReportBase
	{
		public override string FileExtension => "txt";
		public ActionLogReport(Func<string, string> nameBuilder)
		{
			FileName = nameBuilder("ActionLog");
		}

		public override string GenerateReportContent(IInstanceModel instanceModel, bool isEvaluation)
		{
			var state = instanceModel.State as InstanceState;
			if (state.LogDataEntries.Count == 0)
				return string.Empty;
			var writer = new StringWriter();
			foreach (var entry in state.LogDataEntries)
			{
				try
				{
					writer.Write(entry.ToString());
					writer.Write("\r\n");
				}
				catch (Exception ex)
				{
					// An entry that fails is skipped and reported on the dashboard, and the
					// remaining entries are still written.
					instanceModel.DashboardData.AddMsg("Action log report generation failed: " + ex.Message);
				}
			}

			return writer.ToString();
		}


	}
}
