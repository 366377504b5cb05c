/*
 * Holds a text timestamp with its UTC creation time. Null or empty text is the baseline. Equality
 * treats null and empty text alike, and it always requires equal creation times.
 */
using System;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("CMF_LogicalTimestampString")]
	public class LogicalTimestampString
	{
		#region Constructors
		public LogicalTimestampString()
		{
		}

		public LogicalTimestampString(LogicalTimestampString source)
		{
			Timestamp = source.Timestamp;
			CreatedAtUtc = source.CreatedAtUtc;
		}

		public LogicalTimestampString(string timestamp, DateTime createdAtUtc)
		{
			Timestamp = timestamp;
			CreatedAtUtc = createdAtUtc;
		}


		#endregion Constructors

		[DataMember(Name = "timestamp")]
		public string Timestamp { get; set; }

		[DataMember(Name = "createdAtUtc")]
		[NativeMember(Name = "CreatedAtUtc", Type = "FILETIME", IsUtc = true)]
		public DateTime CreatedAtUtc { get; set; }

		#region Public members

		public bool IsBaseline()
		{
			return string.IsNullOrEmpty(this.Timestamp);
		}
		#endregion Public members

		#region Object overrides
		public override bool Equals(object obj)
		{
			var other = obj as LogicalTimestampString;
			if (other == null)
				return false;
			if (System.Object.ReferenceEquals(this, other))
				return true;

			if(!(this.CreatedAtUtc.Equals(other.CreatedAtUtc)))
				return false;

			// Null and empty both count as missing. Null against "" passes this check and the next
			// one, so the two are equal.
			if (string.IsNullOrEmpty(this.Timestamp) != string.IsNullOrEmpty(other.Timestamp))
			{
				return false;
			}
			
			if (this.Timestamp !=null && other.Timestamp != null && !this.Timestamp.Equals(other.Timestamp))
			{
					return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			int result = this.CreatedAtUtc.GetHashCode();
			if (!string.IsNullOrEmpty(this.Timestamp))
			{
				// This replaces the date hash rather than adding to it. Equal instances still hash
				// alike because they share both date and text, and null or empty text falls back
				// to the date hash.
				result = 127 * this.Timestamp.GetHashCode();
			}
			return result;
		}
		#endregion Object overrides
	}
}
