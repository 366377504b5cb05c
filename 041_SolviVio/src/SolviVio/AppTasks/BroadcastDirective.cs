using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Defines what a broadcast message should do.
	/// </summary>
	[DataContract]
	public class BroadcastDirective
	{
		/// <summary>
		/// The ID of the sender of the broadcast. If this is zero (0), any receiver can process this message.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public int UserId { get; set; }

		/// <summary>
		/// The time when the broadcast was sent. Filled in automatically.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public DateTime SentAt { get; set; } = DateTime.UtcNow;

		/// <summary>
		/// The machine name of the server that generated this broadcast. Filled in automatically.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string GeneratedFromMachineName { get; set; }

		/// <summary>
		/// The unique installation guid of the server that generated this broadcast. Filled in automatically.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string GeneratedFromGuid { get; set; }

		/// <summary>
		/// Converts this broadcast into JSON.
		/// </summary>
		public string ToJson() => JsonConvert.SerializeObject(this);

		/// <summary>
		/// Converts this broadcast into an array of bytes.
		/// </summary>
		public byte[] ToBytes() => Encoding.UTF8.GetBytes(this.ToJson());
		
		/// <summary>
		/// Creates an instance from its byte representation.
		/// </summary>
		public static T Parse<T>(byte[] data) where T : BroadcastDirective
		{
			// The bytes must be UTF-8 JSON, matching ToBytes.
			return Parse<T>(Encoding.UTF8.GetString(data));
		}

		/// <summary>
		/// Creates an instance from its JSON representation.
		/// </summary>
		public static T Parse<T>(string data) where T : BroadcastDirective
		{
			// Returns null for the JSON text "null". A missing SentAt keeps the construction-time
			// UtcNow, because the initializer runs before deserialization.
			return JsonConvert.DeserializeObject<T>(data);
		}
	}
}
