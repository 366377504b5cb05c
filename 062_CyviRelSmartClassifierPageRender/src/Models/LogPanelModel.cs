/*
 * Holds the data for the log panel view: a fixed heading and the log entries. A helper turns an
 * entry's level into an inline CSS style for a small colored bar.
 */
using CyviRel.AIVaultAppFramework.Models;
using System.Collections.Generic;

namespace CyviRel.SmartClassifier.PageRender.Models
{
	public class LogPanelModel
	{
		public string Title { get; } = "Log Messages (Sorted From Newest to Oldest)";
		public IList<LogEntry> Logs { get; set; }

		public static string GetLevelIndicatorStyle(LogEntry logEntry)
		{
			string color;
			// Ordinals 4 and 5 share the same red, and any ordinal outside 1 to 5 falls to the
			// grey default.
			switch (logEntry.Level.Ordinal)
			{
				case 2: // Info
					color = "rgb(0,226,0)";
					break;
				case 3: // Warn
					color = "rgb(255,176,61)";
					break;
				case 4: // Error
					color = "rgb(255,42,4)";
					break;
				case 1: // Debug
					color = "rgb(100,217,255)";
					break;
				case 5: // Fatal
					color = "rgb(255,42,4)";
					break;
				default:
					color = "rgb(123,129,138)";
					break;
			};
			return $"display:inline-block;margin-right:4px;height:16px;width:5px;vertical-align:-3px;background-color:{color}";
		}
	}
}
