using System;
using System.Linq;
using MFilesAPI;
using Newtonsoft.Json;
using SolviVio.Common;
using SolviVio.Common.ApplicationTaskQueue;

namespace SolviVio.MultiserverMode
{
	/// <summary>
	/// What a server writes into a task's progress when it updates the task.
	/// </summary>
	public class AppTaskUpdateInfo
	{
		/// <summary> The server that updated the task. </summary>
		public string ServerID { get; set; }

		/// <summary> The task. </summary>
		public string TaskID { get; set; }

		/// <summary> The task's state after the update. </summary>
		public MFTaskState TaskState { get; set; }

		/// <summary> When the task was updated. </summary>
		public DateTime LastUpdatedAtUtc { get; set; }

		/// <summary> When processing ended. </summary>
		public DateTime? EndedAtUtc { get; set; }

		/// <summary> How far the task has come. </summary>
		public int PercentComplete { get; set; }

		/// <summary> What the task processed. </summary>
		public string ProcessingTargets { get; set; }

		/// <summary> Remarks, one a line. </summary>
		public string Remarks { get; set; } = "";

		/// <summary> Status information of the processor. </summary>
		public object StatusInfo { get; set; }

		/// <summary> Trace information of the processor. </summary>
		public object TraceInfo { get; set; }

		/// <summary> Why the task failed. </summary>
		public FailureInfo FailureInfo { get; set; }

		/// <summary>
		/// The update of a task by a server; with <paramref name="keepRemarks"/> the task's earlier remarks are kept.
		/// </summary>
		public static AppTaskUpdateInfo From(string serverId, ApplicationTask appTask, bool keepRemarks)
		{
			var info = new AppTaskUpdateInfo
			{
				ServerID = serverId,
				TaskID = appTask.Id,
				TaskState = appTask.State,
				LastUpdatedAtUtc = DateTime.UtcNow
			};
			if (keepRemarks && !string.IsNullOrEmpty(appTask.Progress))
			{
				try
				{
					info.Remarks = JsonConvert.DeserializeObject<AppTaskUpdateInfo>(appTask.Progress)?.Remarks ?? "";
				}
				catch (JsonException)
				{
					info.Remarks = "";
				}
			}
			return info;
		}

		/// <summary>
		/// The attachment of the server this process runs on.
		/// </summary>
		public static VaultServerAttachment GetCurrentVaultServerAttachment(VaultServerAttachments attachments)
		{
			return attachments.GetCurrent() ?? attachments.Cast<VaultServerAttachment>().First();
		}

		/// <summary>
		/// Sets the remarks, or adds them on a new line.
		/// </summary>
		public void SetRemarks(string remarks, bool append)
		{
			this.Remarks = append && !string.IsNullOrEmpty(this.Remarks) ? this.Remarks + Environment.NewLine + remarks : remarks;
		}

		/// <summary>
		/// The update as JSON.
		/// </summary>
		public string ToJson()
		{
			return JsonConvert.SerializeObject(this);
		}
	}

	/// <summary>
	/// Why a task failed.
	/// </summary>
	public class FailureInfo
	{
		/// <summary> The exception's type. </summary>
		public string ExceptionType { get; set; }

		/// <summary> The exception's message. </summary>
		public string Message { get; set; }

		/// <summary> Where it was thrown. </summary>
		public string StackTrace { get; set; }

		/// <summary> Remarks on the failure. </summary>
		public string Remarks { get; set; }

		/// <summary>
		/// The failure of an exception.
		/// </summary>
		public static FailureInfo From(Exception exception, string remarks)
		{
			return new FailureInfo
			{
				ExceptionType = exception.GetType().FullName,
				Message = exception.Message,
				StackTrace = exception.StackTrace,
				Remarks = remarks
			};
		}
	}
}
