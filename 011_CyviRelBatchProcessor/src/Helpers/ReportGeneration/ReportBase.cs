/*
 * Base for a single report file. It carries the file name and extension, which is CSV unless
 * overridden, and the GenerateReportContent hook the logger calls. StoreEntryLocally converts data
 * through ConvertToLogEntry and appends it to a cache that subclasses may emit. It also provides
 * CSV field escaping and a sum of an object version's logical file sizes.
 */
using MFilesAPI;
using System;
using System.Text;

namespace CyviRel.BatchProcessor.Helpers.ReportGeneration
{
	public abstract class ReportBase
	{
		public string FileName { get; protected set; }

		protected StringBuilder cachedContent = new StringBuilder();

		public virtual string FileExtension => "csv";

		public void StoreEntryLocally(object data)
		{
			string newContent = ConvertToLogEntry(data);
			cachedContent.Append(newContent);
		}

		public virtual string ConvertToLogEntry(object data)
		{
			return data?.ToString() ?? string.Empty;
		}

		/// <summary>
		/// Quotes a field that contains a comma, quote or line break, or that is empty, and doubles
		/// each inner quote, so a"b becomes "a""b". A null input throws at Contains.
		/// </summary>
		public static string EscapeStringForCsv(string inputString)
		{
			// Check if we need to wrap the whole string in quotes
			if (inputString.Contains(",") || inputString.Contains("\"") || inputString.Contains("\r") || inputString.Contains("\n") || inputString == "")
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("\"");
				foreach (char nextChar in inputString)
				{
					sb.Append(nextChar);
					// If we have a double quote character then add a duplicate
					if (nextChar == '"')
						sb.Append("\"");
				}
				sb.Append("\"");
				return sb.ToString();
			}

			return inputString;
		}

		public abstract string GenerateReportContent(Components.IInstanceModel instanceModel, bool isEvaluation);

		public static long GetFileSize(ObjectVersion objectVersion)
		{
			var files = objectVersion.Files;
			long totalFilesSize = 0;

			if (files != null)
			{
				foreach (ObjectFile curFile in files)
				{
					totalFilesSize += curFile.LogicalSizeEx.Size;
				}
			}

			return totalFilesSize;

		}
	}
}
