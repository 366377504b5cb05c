/*
 * Serializes directive objects to JSON and UTF-8 bytes for use as task data. Parse reads a typed
 * directive back from a task's data, raw bytes or a JSON string. VaultExtMethodCallerDirective
 * adds a string array of input to the broadcast directive.
 */
using System.Text;
using SolviVio.Common;
using SolviVio.Common.ApplicationTaskQueue;
using Newtonsoft.Json;

namespace SolviVio.MultiserverMode
{
	public abstract class TaskQueueDirective
	{
		public string ToJson()
		{
			return JsonConvert.SerializeObject(this);
		}

		public byte[] ToBytes()
		{
			return Encoding.UTF8.GetBytes(ToJson());
		}

		public static T Parse<T>(ApplicationTask appTask)
		{
			return JsonConvert.DeserializeObject<T>(appTask.Data.AsString());
		}

		public static T Parse<T>(byte[] appTaskData)
		{
			return JsonConvert.DeserializeObject<T>(appTaskData.AsString());
		}

		public static T Parse<T>(string appTaskData)
		{
			return JsonConvert.DeserializeObject<T>(appTaskData);
		}
	}

	public class VaultExtMethodCallerDirective : AppTasks.BroadcastDirective
	{
		public string[] Input { get; set; }
	}
}
