/*
 * Holds a logical timestamp whose TimestampType decides which part of ValueData counts: an integer
 * part, a string part, both, or none for Uninitialized and Ignored. Equality, hashing and the
 * baseline test all branch on that type. Equals can first rewrite each side's type through
 * GetTimestampTypeForComparison, so that IgnoreInteger drops the integer part before comparing.
 * The Value getter creates ValueData lazily but returns null for untyped timestamps, so the order
 * in which the type and value are set matters.
 */
#define CODE_ANALYSIS

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("CMF_LogicalTimestamp", CustomSerializer = true)]
	public class LogicalTimestamp : IHasParametrizedComparison<LogicalTimestamp.TimestampComparison>


	{
		public static LogicalTimestamp Ignored()
		{
			return new LogicalTimestamp() { TimestampType = LogicalTimestampType.Ignored };
		}

		/// <summary>
		/// Both parts go through their copy constructors, so later changes to the arguments do not
		/// reach the new timestamp; a null argument throws inside those constructors.
		/// </summary>
		public static LogicalTimestamp IntegerAndString(LogicalTimestampInteger integerPart, LogicalTimestampString stringPart)
		{
			return new LogicalTimestamp()
			{
				TimestampType = LogicalTimestampType.IntegerAndString,
				Value = new ValueData
				{
					Integer = new LogicalTimestampInteger(integerPart),
					String = new LogicalTimestampString(stringPart)
				}
			};
		}

		#region Constructors
		public LogicalTimestamp()
		{
			this.TimestampType = LogicalTimestampType.Uninitialized;
		}

		/// <summary>
		/// A null source value stays null here instead of being created empty; the Value getter
		/// fills it in on first read.
		/// </summary>
		public LogicalTimestamp(LogicalTimestamp source)
		{
			this.TimestampType = source.TimestampType;
			if(source.value != null)
			{
				this.value = new ValueData(source.value);
			}
		}

		/// <summary>
		/// The type must be set before Value is read, because the getter returns null for
		/// Uninitialized. The string object is stored as given, not copied.
		/// </summary>
		public LogicalTimestamp(LogicalTimestampString value)
		{
			this.TimestampType = LogicalTimestampType.String;
			this.Value.String = value;
		}
		#endregion Constructors

		#region Public data
		[DataMember]
		public LogicalTimestampType TimestampType {get;set;}

		/// <summary>
		/// This backing field can be null even for a typed timestamp until Value is first read.
		/// </summary>
		private ValueData value;

		[DataMember]
		public ValueData Value
		{
			get
			{
				// These types expose no value even if one was assigned earlier, so reading
				// Value.String on them throws a NullReferenceException.
				if(this.TimestampType == LogicalTimestampType.Uninitialized ||
					this.TimestampType == LogicalTimestampType.Ignored)
				{
					return null;
				}

				// Because of this lazy creation, Value on a typed timestamp is never null, though
				// its parts may be.
				if(this.value == null)
				{
					this.value = new ValueData();
				}

				return this.value;
			}

			set
			{
				this.value = value;
			}
		}

		[DataContract]
		public class ValueData
		{
			public ValueData()
			{
			}

			/// <summary>
			/// The string part is cloned, but the integer part is the same object as in the source,
			/// so changes to its slots show in both copies.
			/// </summary>
			internal ValueData(ValueData source)
			{
				if (source.asString != null)
				{

					this.asString = new LogicalTimestampString(source.asString);
				}

				this.asInteger = source.asInteger;
			}

			private LogicalTimestampString asString;

			[DataMember]
			public LogicalTimestampString String
			{
				get
				{
					return this.asString;
				}

				set
				{
					this.asString = value;
				}
			}

			private LogicalTimestampInteger asInteger;

			[DataMember]
			public LogicalTimestampInteger Integer
			{
				get
				{
					return this.asInteger;
				}

				set
				{
					this.asInteger = value;
				}
			}

			/// <summary>
			/// A missing part counts as baseline. Only Integer and String are valid parts;
			/// IntegerAndString or any other value throws ArgumentException.
			/// </summary>
			public bool IsBaseline(LogicalTimestampType part)
			{
				bool isBaseline = false;
				switch(part)
				{
					case LogicalTimestampType.Integer:
						isBaseline = this.Integer == null || this.Integer.IsBaseline();
						break;

					case LogicalTimestampType.String:
						isBaseline = this.String == null || this.String.IsBaseline();
						break;

					default:
						throw new ArgumentException(string.Format("Unexpected timestamp type: {0}.", part), nameof(part));
				}

				return isBaseline;
			}

		}


		#endregion

		#region Public members

		/// <summary>
		/// Single-part types ignore part and test the part they store. Only IntegerAndString uses
		/// part, for example IsBaseline(Integer) on it checks only the integer slots. Uninitialized
		/// throws InvalidOperationException.
		/// </summary>
		public bool IsBaseline (LogicalTimestampType part)
		{
			bool isBaseline = false;
			switch(this.TimestampType)
			{
				case LogicalTimestampType.Ignored:
					isBaseline = true;
					break;

				case LogicalTimestampType.Integer:
					isBaseline = this.Value.IsBaseline(LogicalTimestampType.Integer);
					break;

				case LogicalTimestampType.String:
					isBaseline = this.Value.IsBaseline(LogicalTimestampType.String);
					break;

				case LogicalTimestampType.IntegerAndString:
					isBaseline = this.Value.IsBaseline(part);
					break;

				default:
					throw new InvalidOperationException(string.Format("Unexpected timestamp type: {0}.", this.TimestampType));
			}

			return isBaseline;
		}


		public string GetTimestampAsString()
		{
			if(this.TimestampType != LogicalTimestampType.String && this.TimestampType != LogicalTimestampType.IntegerAndString)
			{
				throw new InvalidOperationException(string.Format("Unexpected timestamp type: {0}.", this.TimestampType));
			}

			// Reading Value here creates ValueData if it is missing, which is why the return line
			// can use the field directly.
			if (this.Value == null || this.Value.String == null)
			{
				throw new InvalidOperationException("Timestamp missing.");
			}

			return this.value.String.Timestamp;
		}

		public enum TimestampComparison
		{
			/// <summary>
			/// The actual timestamp values are compared as usual.
			/// </summary>
			Default = 0,

			/// <summary>
			/// If the other timestamp has an integer, it is ignored and the other
			/// of the two values is used.
			/// </summary>
			IgnoreInteger = 1, // Do not change values.
		}

		public override bool Equals(object obj)
		{
			return this.Equals(obj, TimestampComparison.Default);
		}

		/// <summary>
		/// With IgnoreInteger, an IntegerAndString timestamp and a String timestamp both become
		/// String, so only their strings are compared. An Integer timestamp becomes Ignored and
		/// equals any other Ignored or Integer one.
		/// </summary>
		public bool Equals(object obj, TimestampComparison comparisonRule)
		{
			var other = obj as LogicalTimestamp;
			if (other == null)
				return false;
			if (System.Object.ReferenceEquals(this, other))
				return true;

			LogicalTimestampType thisTimestampType = GetTimestampTypeForComparison(this.TimestampType, comparisonRule);
			LogicalTimestampType otherTimestampType = GetTimestampTypeForComparison(other.TimestampType, comparisonRule);

			// Base equality on actual values.
			if (thisTimestampType != otherTimestampType)
				return false;

			switch (thisTimestampType)
			{
				// These types carry no value, so matching types are enough for equality.
				case LogicalTimestampType.Uninitialized:
				case LogicalTimestampType.Ignored:
					return true;

				case LogicalTimestampType.Integer:
					return EqualityHelper.Equals(this.Value.Integer, other.Value.Integer);

				case LogicalTimestampType.String:
					return EqualityHelper.Equals(this.Value.String, other.Value.String);

				case LogicalTimestampType.IntegerAndString:
					return EqualityHelper.Equals(this.Value.Integer, other.Value.Integer)
						   && EqualityHelper.Equals(this.Value.String, other.Value.String);

				default:
					throw new NotImplementedException(this.TimestampType.ToString());
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "It is an error to use the unsupported type. We want to catch it as fast as possible.")]
		public override int GetHashCode()
		{
			// The type hash is combined with the value hash as typeHash + 127 * subResult. For
			// both parts, subResult is intHash + 127 * stringHash.
			int result = this.TimestampType.GetHashCode();
			int subResult = 0;
			switch (this.TimestampType)
			{
				case LogicalTimestampType.Uninitialized:
				case LogicalTimestampType.Ignored:
					subResult = 0;
					break;

				case LogicalTimestampType.Integer:
					subResult = this.value.Integer.GetHashCode();
					break;

				case LogicalTimestampType.String:
					subResult = this.Value.String.GetHashCode();
					break;

				case LogicalTimestampType.IntegerAndString:
					subResult = this.Value.Integer.GetHashCode() + 127 * this.Value.String.GetHashCode();
					break;

				default:
					throw new NotImplementedException(this.TimestampType.ToString());
			}

			result += 127 * subResult;

			return result;
		}

		#endregion Public members

		#region Private helpers

		/// <summary>
		/// Any rule other than Default or IgnoreInteger throws ArgumentException.
		/// </summary>
		private static LogicalTimestampType GetTimestampTypeForComparison(LogicalTimestampType timestampType, TimestampComparison comparisonRule)
		{
			switch (comparisonRule)
			{
				case TimestampComparison.Default:
					return timestampType;

				case TimestampComparison.IgnoreInteger:
					return GetTimestampTypeIgnoreInteger(timestampType);

				default:
					throw new ArgumentException(timestampType.ToString());
			}
		}

		/// <summary>
		/// Removes the integer part from the type: Integer becomes Ignored, IntegerAndString
		/// becomes String, and every other type passes through unchanged.
		/// </summary>
		private static LogicalTimestampType GetTimestampTypeIgnoreInteger(LogicalTimestampType timestamptype)
		{
			switch (timestamptype)
			{
				case LogicalTimestampType.Integer:
					return LogicalTimestampType.Ignored;

				case LogicalTimestampType.IntegerAndString:
					return LogicalTimestampType.String;

				default:
					return timestamptype;
			}
		}
		#endregion Private helpers
	}
}
