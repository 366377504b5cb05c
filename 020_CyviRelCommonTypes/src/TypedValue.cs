using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// Describes a typed value (i.e. property value).
	/// </summary>
	[Serializable]
	[DataContract]
	[NativeType("CMF_TypedValue", CustomSerializer=true)]
	public class TypedValue
	{
		/// <summary>
		/// Data type.
		/// </summary>
		[DataMember]
		public DataType DataType { get; set; }
		
		/// <summary>
		/// Holds the payload for every data type in one object. Every setter except IsNull and the
		/// Lookup helper calls Reset first, so at most one slot is filled at a time and assigning
		/// one kind of value discards any other.
		/// </summary>
		[Serializable]
		[DataContract]
		public class ValueData
		{
			[DataMember]
			public bool? Boolean
			{
				get => _boolean;
				set
				{
					Reset();
					_boolean = value;
				}
			}

			[DataMember]
			public double? FloatingPoint
			{
				get => _floatingPoint;
				set
				{
					Reset();
					_floatingPoint = value;
				}
			}

			[DataMember]
			public int? Integer
			{
				// The backing field is a long, so this cast truncates a value above the int range
				// that arrived through the copy constructor.
				get => (int?) _integer;
				set
				{
					Reset();
					_integer = value;
				}
			}

			[DataMember]
			public string Text
			{
				get => _text;
				set
				{
					Reset();
					_text = value;
				}
			}

			[DataMember]
			public DateTime? DateTime
			{
				get => _datetime;
				set
				{
					Reset();
					_datetime = value;
				}
			}
			
			/// <summary>
			/// Not a data member; it is a view over Lookups. It returns null unless exactly one
			/// lookup is stored, so a multiselect value with two entries reads as null here.
			/// </summary>
			public Lookup Lookup
			{
				get
				{
					if (Lookups == null)
						return null;
					else if (Lookups.Length != 1)
						return null;
					else
						return Lookups[0];
				}
				// Assigning null stores a one-element array holding null, not an empty or null
				// array.
				set { Lookups = new[] {value}; }
			}

			[DataMember]
			[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Changing this would break the serialization format.")]
			public Lookup[] Lookups
			{
				get => _lookups;
				set
				{
					Reset();
					_lookups = value;
				}
			}

			/// <summary>
			/// Only true can be assigned; assigning false is ignored and leaves the current value
			/// in place. EmitDefaultValue=false keeps false out of the serialized form.
			/// </summary>
			[DataMember(EmitDefaultValue = false)]
			public bool IsNull
			{
				// Reset also clears the null flag, so storing any other value makes IsNull read
				// false again.
				get => _isNull.HasValue ? _isNull.Value : false;
				set
				{
					if (!value)
						return;
					Reset();
					_isNull = value;
				}
			}

			public ValueData()
			{
			}

			/// <summary>
			/// Lookups are copied one by one so the copy does not share Lookup instances with the
			/// source; the other fields are values or immutable strings.
			/// </summary>
			public ValueData(ValueData source)
			{
				if (source == null)
					throw new ArgumentNullException(nameof(source));
				_text = source._text;
				_integer = source._integer;
				_datetime = source._datetime;
				_floatingPoint = source._floatingPoint;
				if(source._lookups != null)
					_lookups = source._lookups.Select(lookup => new Lookup(lookup)).ToArray();
				_boolean = source._boolean;
				_isNull = source._isNull;
			}
			
			protected virtual void Reset()
			{
				// Deserialization assigns every member in turn, null ones included, so nothing is
				// cleared until it has finished.
				if (_deserializing)
					return;
				_boolean = null;
				_floatingPoint = null;
				_isNull = null;
				_text = null;
				_integer = null;
				_lookups = null;
				_datetime = null;
			}

			[OnDeserializing]
			private void OnValueDeserializing(StreamingContext context)
			{
				_deserializing = true;
			}

			[OnDeserialized]
			private void OnValueDeserialized(StreamingContext context)
			{
				_deserializing = false;
			}

			[NonSerialized]
			private bool _deserializing;
			private bool? _boolean;
			private double? _floatingPoint;
			private string _text;
			private long? _integer;
			private DateTime? _datetime;
			private Lookup[] _lookups;
			private bool? _isNull;
		}

		/// <summary>
		/// An uninitialized value always reads as null, even when a ValueData is stored. Any other
		/// type creates an empty ValueData on first read, so callers can write Value.X without a
		/// null check.
		/// </summary>
		[DataMember]
		public ValueData Value
		{
			get
			{
				if (DataType == DataType.Uninitialized)
					return null;
				if(_value == null)
					_value = new ValueData();
				return _value;
			}
			set { _value = value; }
		}
		
		/// <summary>
		/// A static factory method for creating a boolean value object. 
		/// </summary>
		/// <param name="value">Value</param>
		/// <returns>Created object.</returns>
		public static TypedValue Boolean(bool value)
		{
			// The initializer Value = {Boolean = value} sets a member on the object returned by
			// the getter and does not assign Value. For that reason DataType has to be set first;
			// otherwise the getter would return null and the assignment would throw.
			return new TypedValue() {DataType = DataType.Boolean, Value = {Boolean = value}};
		}

		/// <summary>
		/// A static factory method for creating a date value.
		/// </summary>
		/// <param name="value">Value</param>
		/// <returns>Created object.</returns>
		public static TypedValue Date(DateTime value)
		{
			var obj = new TypedValue
			{
				DataType = DataType.Date,
				Value = {DateTime = value}
			};
			return obj;
		}
		
		/// <summary>
		/// A static factory method for creating a file time value.
		/// </summary>
		/// <param name="value">Value</param>
		/// <returns>Created object.</returns>
		public static TypedValue Filetime(DateTime value)
		{
			var obj = new TypedValue
			{
				DataType = DataType.Filetime,
				Value = {DateTime = value}
			};
			return obj;
		}

		/// <summary>
		/// A static factory method for creating a fixed point (number with decimals) value.
		/// </summary>
		/// <param name="value">Value</param>
		/// <returns>Created object.</returns>
		public static TypedValue FixedPoint(int value)
		{
			var obj = new TypedValue
			{
				DataType = DataType.FixedPoint,
				Value = {Integer = value}
			};
			return obj;
		}
		
		/// <summary>
		/// A static factory method for creating a floating point (number with decimals) value.
		/// </summary>
		/// <param name="value">Value</param>
		/// <returns>Created object.</returns>
		public static TypedValue FloatingPoint(double value)
		{
			var obj = new TypedValue
			{
				DataType = DataType.FloatingPoint,
				Value = {FloatingPoint = value}
			};
			return obj;
		}

		/// <summary>
		/// A static factory method for creating an integer value.
		/// </summary>
		/// <param name="value">Value</param>
		/// <returns>Created object.</returns>
		public static TypedValue Integer(int value)
		{
			var obj = new TypedValue
			{
				DataType = DataType.Integer,
				Value = {Integer = value}
			};
			return obj;
		}

		/// <summary>
		/// A static factory method for creating a lookup value.
		/// </summary>
		/// <param name="value">Value</param>
		/// <returns>Created object.</returns>
		public static TypedValue Lookup(Lookup value)
		{
			var obj = new TypedValue
			{
				DataType = DataType.Lookup,
				Value = {Lookup = value}
			};
			return obj;
		}

		/// <summary>
		/// A static factory method for creating a multi-line text value.
		/// </summary>
		/// <param name="value">Value</param>
		/// <returns>Created object.</returns>
		public static TypedValue MultilineText(string value)
		{
			var obj = new TypedValue
			{
				DataType = DataType.MultilineText,
				Value = {Text = value}
			};
			return obj;
		}

		/// <summary>
		/// A static factory method for creating a value with multiple lookups.
		/// </summary>
		/// <param name="value">Value(s)</param>
		/// <returns>Created object.</returns>
		public static TypedValue MultiselectLookup(params Lookup[] value)
		{
			var obj = new TypedValue
			{
				DataType = DataType.MultiselectLookup,
				Value = {Lookups = value}
			};
			return obj;
		}
		
		/// <summary>
		/// A static factory method for creating a value with multiple lookups.
		/// </summary>
		/// <param name="value">Value(s)</param>
		/// <returns>Created object.</returns>
		public static TypedValue MultiselectLookup(IEnumerable<Lookup> value)
		{
			var obj = new TypedValue
			{
				DataType = DataType.MultiselectLookup,
				Value = {Lookups = value.ToArray()}
			};
			return obj;
		}
		
		/// <summary>
		/// A static factory method for creating a single line text value.
		/// </summary>
		/// <param name="value">Value</param>
		/// <returns>Created object.</returns>
		public static TypedValue Text(string value)
		{
			var obj = new TypedValue
			{
				DataType = DataType.Text,
				Value = {Text = value}
			};
			return obj;
		}

		/// <summary>
		/// A static factory method for creating a time value.
		/// </summary>
		/// <param name="value">Value</param>
		/// <returns>Created object.</returns>
		public static TypedValue Time(DateTime value)
		{
			var obj = new TypedValue
			{
				DataType = DataType.Time,
				Value = {DateTime = value}
			};
			return obj;
		}

		/// <summary>
		/// A static factory method for creating a timestamp value.
		/// </summary>
		/// <param name="value">Value</param>
		/// <returns>Created object.</returns>
		public static TypedValue Timestamp(DateTime value)
		{
			var obj = new TypedValue
			{
				DataType = DataType.Timestamp,
				Value = {DateTime = value}
			};
			return obj;
		}
		
		/// <summary>
		/// Creates a typed value to store a lookup.
		/// </summary>
		/// <param name="dataType"></param>
		/// <param name="value"></param>
		public TypedValue(DataType dataType, Lookup value)
		{
			// DataType is assigned before Value is touched, so the getter returns a ValueData
			// instead of null.
			DataType = dataType;
			if (dataType == DataType.Lookup)
				Value.Lookup = value;
			else if (dataType == DataType.MultiselectLookup)
				Value.Lookups = new[] {value};
			else
				throw new NotImplementedException();
		}

		/// <summary>
		/// Create object for any display value type (strings, etc.)
		/// </summary>
		/// <param name="type">Data type.</param>
		/// <param name="displayValue">String representation of the value.</param>
		public TypedValue(DataType type, string displayValue)
		{
			DataType = type;
			Value.Text = displayValue;
		}

		/// <summary>
		/// Create object for date-based value types (Date, Timestamp, Time)
		/// </summary>
		/// <param name="type">Date type.</param>
		/// <param name="value">Value.</param>
		public TypedValue(DataType type, DateTime value)
		{
			DataType = type;
			// Filetime is not accepted here and throws; use the Filetime factory instead.
			if (DataType == DataType.Timestamp)
				Value.DateTime = value;
			else if (DataType == DataType.Date)
				Value.DateTime = value;
			else if (DataType == DataType.Time)
				Value.DateTime = value;
			else
				throw new NotImplementedException();
		}

		/// <summary>
		/// Create object for boolean value.
		/// </summary>
		/// <param name="value">Value.</param>
		public TypedValue(bool value)
		{
			DataType = DataType.Boolean;
			Value.Boolean = value;
		}

		/// <summary>
		/// Create an object for an integer value.
		/// </summary>
		/// <param name="value">Value.</param>
		public TypedValue(int value)
		{
			DataType = DataType.Integer;
			Value.Integer = value;
		}

		/// <summary>
		/// Create an object for a floating point value.
		/// </summary>
		/// <param name="value">Value.</param>
		public TypedValue(double value)
		{
			DataType = DataType.FloatingPoint;
			Value.FloatingPoint = value;
		}

		/// <summary>
		/// Create object for no value, i.e. uninitialized.
		/// </summary>
		public TypedValue()
		{
			DataType = DataType.Uninitialized;
			// Stored explicitly, although the getter hides it while the type stays Uninitialized;
			// changing DataType later makes this instance visible.
			Value = new ValueData();
		}
		
		/// <summary>
		/// Copy constructor
		/// </summary>
		/// <param name="source">Value to copy.</param>
		public TypedValue(TypedValue source)
		{
			// Reading source.Value for a non-uninitialized source creates an empty ValueData on
			// the source as a side effect. Passing a null source throws NullReferenceException.
			DataType = source.DataType;
			if (source.Value != null)
				Value = new ValueData(source.Value);
		}

		/// <summary>
		/// Compares two objects for value-based equality.
		/// </summary>
		/// <param name="obj">Object to compare against.</param>
		/// <returns>True if all internal values are equal.</returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "It is an error to use the unsupported type. We want to catch it as fast as possible.")]
		public override bool Equals(object obj)
		{
			// This is a reference comparison, because == is not overloaded for TypedValue.
			if (this == obj)
				return true;

			var tval = obj as TypedValue;
			if (tval == null)
				return false;

			if (DataType != tval.DataType)
				return false;


			// Both values are null, so we can't be any more equal.
			if ((Value == null && tval.Value != null) ||
				(Value != null && tval.Value == null))
				return false;
			else if (Value == null && tval.Value == null)
				return true;

			// Only the slot that belongs to the data type is compared; data left in other slots is
			// ignored. Types missing from this switch, including Uninitialized with stored data,
			// throw.
			switch (DataType)
			{
				case DataType.Text:
					if (Value.Text != tval.Value.Text)
						return false;
					break;
				case DataType.Integer:
					if (Value.Integer != tval.Value.Integer)
						return false;
					break;
				case DataType.Integer64:
					if (Value.Integer != tval.Value.Integer)
						return false;
					break;
				case DataType.Date:
					if (Value.DateTime != tval.Value.DateTime)
						return false;
					break;
				case DataType.Filetime:
					if (Value.DateTime != tval.Value.DateTime)
						return false;
					break;
				case DataType.Time:
					if (Value.DateTime != tval.Value.DateTime)
						return false;
					break;
				case DataType.Timestamp:
					if (Value.DateTime != tval.Value.DateTime)
						return false;
					break;
				case DataType.FloatingPoint:
					if (Value.FloatingPoint != tval.Value.FloatingPoint)
						return false;
					break;
				case DataType.FixedPoint:
					if (Value.Integer != tval.Value.Integer)
						return false;
					break;
				case DataType.MultiselectLookup:
					// Order matters: [A, B] differs from [B, A]. A null Lookups array equals only
					// another null array.
					if (Value.Lookups == null || tval.Value.Lookups == null
						? Value.Lookups != tval.Value.Lookups
						: !Value.Lookups.SequenceEqual<Lookup>(tval.Value.Lookups))
						return false;
					break;
				case DataType.Lookup:
					// Uses static object.Equals, so two null single lookups are equal.
					if (!Equals(Value.Lookup, tval.Value.Lookup))
						return false;
					break;
				case DataType.MultilineText:
					if (Value.Text != tval.Value.Text)
						return false;
					break;
				case DataType.Acl:
					if (Value.Integer != tval.Value.Integer)
						return false;
					break;
				case DataType.Boolean:
					if (Value.Boolean != tval.Value.Boolean)
						return false;
					break;
				case DataType.Binary:
					if (Value.Text != tval.Value.Text)
						return false;
					break;
				default:
					throw new NotImplementedException("Unknown data type");
			}
			return true;
		}

		/// <summary>
		/// Returns a value-based hash code for the value.
		/// </summary>
		/// <returns>Integer hash code.</returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "It is an error to use the unsupported type. We want to catch it as fast as possible.")]
		public override int GetHashCode()
		{
			// Combines the payload hash with the type hash as 17 * 23 + data, then * 23 + type.
			// With data 5 and type hash 2, that gives (391 + 5) * 23 + 2 = 9110, and int
			// arithmetic wraps on overflow.
			int hash = 17;
			int? dataHash = 0;
			switch (DataType)
			{
				case DataType.Text:
					// Cases written with ?. hash a missing value as 0 through GetValueOrDefault.
					// The later cases use plain member access on Value and throw if it is
					// null.
					dataHash = Value?.Text?.GetHashCode();
					break;
				case DataType.Integer:
					dataHash = Value?.Integer?.GetHashCode();
					break;
				case DataType.Integer64:
					dataHash = Value?.Integer?.GetHashCode();
					break;
				case DataType.Date:
					dataHash = Value?.DateTime?.GetHashCode();
					break;
				case DataType.Filetime:
					dataHash = Value?.DateTime?.GetHashCode();
					break;
				case DataType.Time:
					dataHash = Value?.DateTime?.GetHashCode();
					break;
				case DataType.Timestamp:
					dataHash = Value?.DateTime?.GetHashCode();
					break;
				case DataType.FloatingPoint:
					dataHash = Value?.FloatingPoint?.GetHashCode();
					break;
				case DataType.FixedPoint:
					dataHash = Value?.Integer?.GetHashCode();
					break;
				case DataType.MultiselectLookup:
					// The fold depends on order, so the hash agrees with the order-sensitive
					// SequenceEqual in Equals.
					dataHash = Value.Lookups?.Aggregate(17, (current, lookup) => current * 23 + (lookup?.GetHashCode() ?? 0));
					break;
				case DataType.Lookup:
					dataHash = Value.Lookup?.GetHashCode();
					break;
				case DataType.MultilineText:
					dataHash = Value.Text?.GetHashCode();
					break;
				case DataType.Acl:
					dataHash = Value.Integer.GetHashCode();
					break;
				case DataType.Boolean:
					dataHash = Value.Boolean.GetHashCode();
					break;
				case DataType.Binary:
					dataHash = Value.Text?.GetHashCode();
					break;
				// Uninitialized is hashed here even though Equals throws for an uninitialized
				// value that has non-null data.
				case DataType.Uninitialized:
					dataHash = 0;
					break;
				default:
					throw new NotImplementedException("Unknown data type");
			}
			hash = hash * 23 + dataHash.GetValueOrDefault();
			hash = hash * 23 + DataType.GetHashCode();
			return hash;
		}

		/// <summary>
		/// Gets a string representation of the value that is suitable for displaying in the GUI.
		/// </summary>
		public virtual string GetDisplayValue()
		{
			switch (DataType)
			{
				case DataType.Text:
				case DataType.MultilineText:
					return Value.Text;
				case DataType.Integer:
					return Value.Integer.ToString();
				case DataType.MultiselectLookup:
				{
					// Lookup names are joined with "; ". A name that is null or empty adds no
					// separator before the next name, so names A, empty and B display as "AB".
					var displayValue = "";
					foreach(var l in Value.Lookups)
					{
						if(!String.IsNullOrEmpty(displayValue))
							displayValue += "; ";
						displayValue += l.Name;
					}
					return displayValue;
				}
				case DataType.Lookup:
					return Value.Lookup?.Name;
				default:
					return "";
			}
		}

		private ValueData _value;
	}
}
