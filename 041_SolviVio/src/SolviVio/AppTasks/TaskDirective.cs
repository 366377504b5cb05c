using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using SolviVio.Configuration.Logging;
using Newtonsoft.Json;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Defines what a task should do.
	/// </summary>
	[DataContract]
	public class TaskDirective
	{
		/// <summary>
		/// The ID of the user related to this task.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public int UserId { get; set; }

		/// <summary>
		/// The machine name of the server that generated this task.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string GeneratedFromMachineName { get; set; }

		/// <summary>
		/// The unique installation guid of the server that generated this task.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string GeneratedFromGuid { get; set; }

		/// <summary>
		/// How many times this task has been requeued.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public int RequeueCount { get; set; }

		/// <summary>
		/// ID of the task that this task was generated from (defined when this task was requeued).
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string RequeuedFrom { get; set; }
		
		/// <summary>
		/// Converts this task into JSON.
		/// </summary>
		public string ToJson() => JsonConvert.SerializeObject(this);

		/// <summary>
		/// Converts this task into an array of bytes.
		/// </summary>
		public byte[] ToBytes() => Encoding.UTF8.GetBytes(this.ToJson());
		
		/// <summary>
		/// Creates an instance from its byte representation.
		/// </summary>
		public static T Parse<T>(byte[] data) where T : TaskDirective
		{
			// The bytes must be UTF-8 JSON, matching ToBytes.
			return Parse<T>(Encoding.UTF8.GetString(data));
		}

		/// <summary>
		/// Creates an instance from its JSON representation.
		/// </summary>
		public static T Parse<T>(string data) where T : TaskDirective
		{
			// Properties missing from the JSON keep their defaults; a zero or null value is not
			// written out (EmitDefaultValue = false).
			return JsonConvert.DeserializeObject<T>(data);
		}

		/// <summary>
		/// Creates an instance from its byte representation.
		/// </summary>
		public static TaskDirective Parse(byte[] data, Type directiveType)
		{
			return Parse(Encoding.UTF8.GetString(data), directiveType);
		}

		/// <summary>
		/// Creates an instance from its JSON representation.
		/// </summary>
		public static TaskDirective Parse(string data, Type directiveType)
		{
			// The cast throws InvalidCastException if directiveType does not derive from
			// TaskDirective. Returns null for the JSON text "null".
			return (TaskDirective)JsonConvert.DeserializeObject(data, directiveType);
		}
	}
}
