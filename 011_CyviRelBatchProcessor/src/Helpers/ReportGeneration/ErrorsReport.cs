/*
 * Builds the CSV of exceptions raised during a scenario run, with a header and then one row per
 * failing object holding its ID and the escaped exception message. Evaluation runs and runs
 * without errors yield an empty string, so no file is attached.
 */
using CyviRel.BatchProcessor.Components;
using System;
using System.IO;

namespace CyviRel.BatchProcessor.Helpers.ReportGeneration
{
	public class ErrorsReport : ReportBase
	{
		private static readonly string header = "Object ID,Exception";

		public ErrorsReport(Func<string, string> nameBuilder)
		{
			FileName = nameBuilder("Exceptions");
		}

		public override string GenerateReportContent(IInstanceModel instanceModel, bool isEvaluation)
		{
			var state = instanceModel.State as InstanceState;
			var writer = new StringWriter();
			if (!isEvaluation && state.ErrorsDuringScenario.Count > 0)
			{
				writer.WriteLine(header);
				foreach (var error in state.ErrorsDuringScenario)
				{
					writer.Write(error.Key.ID.ToString() + ",");
					writer.Write(EscapeStringForCsv(error.Value.Message) + "\r\n");
				}
			}

			return writer.ToString();
		}
	}
}
