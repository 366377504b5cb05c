/*
 * Holds one typed configuration value and serializes it as an object whose single populated member
 * names the value's kind. Each typed setter converts its input, stores it in Value and records the
 * kind in valueProperty. Each getter returns null unless its kind is current, and EmitDefaultValue
 * = false then leaves those members out. SetValue looks up an M-Files data type in
 * propsByValueType and sends the raw value to the matching setter; null or DBNull becomes the Null
 * kind. Dates and times travel as invariant-culture strings, and lookups are wrapped in LookupJA
 * or LookupsJA.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolviVio.Configuration.Resources;
using System.Globalization;
using MFilesAPI;
using Newtonsoft.Json;

namespace SolviVio.Configuration.JsonAdaptor
{
    [Serializable]
    [DataContract]
    public class JsonValueAdaptor
    {
        /// <summary>
        /// Exact formats for ParseExact and ToString. The date and time formats keep only their own
        /// half of a DateTime.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd";
        private const string TimeFormat = "HH:mm:ss";
        /// <summary>
        /// Output always writes exactly three fractional digits, plus the zone marker from K.
        /// </summary>
        private const string TimestampFormatOutput = "yyyy-MM-ddTHH:mm:ss.fffK";
        /// <summary>
        /// F specifiers make fractional digits optional on parse, so a value with no fraction, ".5"
        /// or ".1234567" is accepted; K accepts "Z", an offset, or nothing.
        /// </summary>
        private const string TimestampFormatParse = "yyyy-MM-ddTHH:mm:ss.FFFFFFFK";

        #region Items

        /// <summary>
        /// Holds the converted payload: a bool, string, long, double, DateTime, LookupJA, LookupsJA
        /// or null. JsonIgnore keeps it out of JSON because the typed members carry it.
        /// </summary>
        [JsonIgnore]
        public object Value { get; private set; }

        [DataMember(Order = 1, Name = "isNull", EmitDefaultValue = false)]
        [JsonConfEditor(Hidden = true)]
        public bool IsNull
        {
            get
            {
                return valueProperty == ValueProperty.Null;
            }
            set
            {
                // Assigning false leaves the value and kind as they are; only true clears them.
                if (value)
                {
                    this.Value = null;
                    this.valueProperty = ValueProperty.Null;
                }
            }
        }

        [DataMember(Order = 1, Name = "boolean", EmitDefaultValue = false)]
        [JsonConfEditor(TypeEditor = "bool")]
        public object Boolean
        {
            get
            {
                if (valueProperty != ValueProperty.Boolean)
                    return null;

                return (bool)this.Value;
            }
            set
            {
                // Null or DBNull throws here instead of clearing the value; nulls go through
                // IsNull or SetValue.
                AssertNotNull(value);
                // An unboxing cast, so only a boxed bool is accepted; anything else throws
                // InvalidCastException.
                this.Value = (bool)value;
                valueProperty = ValueProperty.Boolean;
            }
        }

        

        [DataMember(Order = 1, Name = "text", EmitDefaultValue = false)]
        [JsonConfEditor(TypeEditor = "string")]
        public object Text
        {
            get
            {
                if (valueProperty != ValueProperty.Text)
                    return null;

                return (string)this.Value;
            }
            set
            {
                AssertNotNull(value);
                // ToString accepts any non-null object, so 42 is stored as "42".
                this.Value = value.ToString();
                valueProperty = ValueProperty.Text;
            }
        }

        [DataMember(Order = 1, Name = "integer", EmitDefaultValue = false)]
        [JsonConfEditor(TypeEditor = "number")]
        public object Integer
        {
            get
            {
                if (valueProperty != ValueProperty.Integer)
                    return null;

                return (long)this.Value;
            }
            set
            {
                AssertNotNull(value);
                // Convert.ToInt64 accepts any numeric type or numeric string, so "12" is stored as
                // 12L. Storing a long keeps the getter's (long) cast valid.
                this.Value = Convert.ToInt64(value);
                valueProperty = ValueProperty.Integer;
            }
        }

        [DataMember(Order = 1, Name = "float", EmitDefaultValue = false)]
        [JsonConfEditor(TypeEditor = "number")]
        public object Float
        {
            get
            {
                if (valueProperty != ValueProperty.Float)
                    return null;

                return Convert.ToDouble(this.Value);
            }
            set
            {
                AssertNotNull(value);
                // Stored as double, so an int 3 becomes 3.0.
                this.Value = Convert.ToDouble(value);
                valueProperty = ValueProperty.Float;
            }
        }

        [DataMember(Order = 1, Name = "date", EmitDefaultValue = false)]
        [JsonConfEditor(TypeEditor = "date")]
        public object Date
        {
            get
            {
                if (valueProperty != ValueProperty.Date)
                    return null;

                return ((DateTime)this.Value).ToString(DateFormat, CultureInfo.InvariantCulture);
            }
            set
            {
                AssertNotNull(value);

                // A string must match yyyy-MM-dd exactly; any other input must be a boxed
                // DateTime.
                if (value is string)
                {
                    this.Value = DateTime.ParseExact((string)value, DateFormat, CultureInfo.InvariantCulture);
                }
                else
                {
                    this.Value = (DateTime)value;
                }

                valueProperty = ValueProperty.Date;
            }
        }

        [DataMember(Order = 1, Name = "time", EmitDefaultValue = false)]
        [JsonConfEditor(TypeEditor = "time")]
        public object Time
        {
            get
            {
                if (valueProperty != ValueProperty.Time)
                    return null;

                return ((DateTime)this.Value).ToString(TimeFormat, CultureInfo.InvariantCulture);
            }
            set
            {
                AssertNotNull(value);

                if (value is string)
                {
                    // The format holds no date part, so ParseExact fills in the current date; the
                    // getter drops it again.
                    this.Value = DateTime.ParseExact((string)value, TimeFormat, CultureInfo.InvariantCulture);
                }
                else
                {
                    this.Value = (DateTime)value;
                }

                valueProperty = ValueProperty.Time;

            }
        }

        /// <summary>
        /// Timestamp serialisoidaan UTC-aikavyöhykkeenä
        /// </summary>
        [DataMember(Order = 1, Name = "timestamp", EmitDefaultValue = false)]
        [JsonConfEditor(TypeEditor = "timestamp")]
        public object Timestamp
        {
            get
            {
                if (valueProperty != ValueProperty.Timestamp)
                    return null;

                var dateTime = (DateTime)this.Value;
                // ToUniversalTime treats an Unspecified kind as local time, so a parsed value
                // without a zone is shifted by the machine's offset. After the call the kind is
                // Utc, so K writes "Z".
                dateTime = dateTime.ToUniversalTime();

                return dateTime.ToString(TimestampFormatOutput, CultureInfo.InvariantCulture);
            }
            set
            {
                AssertNotNull(value);

                if (value is string)
                {
                    this.Value = DateTime.ParseExact((string)value, TimestampFormatParse, CultureInfo.InvariantCulture);
                }
                else
                {
                    this.Value = (DateTime)value;
                }

                valueProperty = ValueProperty.Timestamp;

            }
        }

        [DataMember(Order = 1, Name = "lookup", EmitDefaultValue = false)]
        [JsonConfEditor(TypeEditor = "lookup")]
        public object Lookup
        {
            get
            {
                if (valueProperty != ValueProperty.Lookup)
                    return null;

                return (LookupJA)this.Value;
            }
            set
            {
                AssertNotNull(value);

                LookupJA val;
                // TryAdapt accepts LookupJA, Lookup, int, long, string or JObject. Any other input
                // ends in InvalidCastException, and the kind stays unchanged.
                if (LookupJA.TryAdapt(value, out val))
                {
                    this.Value = val;
                }
                else
                {
                    throw new InvalidCastException();
                }

                valueProperty = ValueProperty.Lookup;
            }
        }

        [DataMember(Order = 1, Name = "lookups", EmitDefaultValue = false)]
        [JsonConfEditor(TypeEditor = "lookups")]
        public object Lookups
        {
            get
            {
                if (valueProperty != ValueProperty.Lookups)
                    return null;

                return (LookupsJA)this.Value;
            }
            set
            {
                AssertNotNull(value);

                LookupsJA val;
                // LookupsJA.TryAdapt also accepts enumerables and single lookup inputs, wrapping a
                // single one in a one-element list.
                if (LookupsJA.TryAdapt(value, out val))
                {
                    this.Value = val;
                }
                else
                {
                    throw new InvalidCastException();
                }

                valueProperty = ValueProperty.Lookups;
            }
        }
        #endregion

        /// <summary>
        /// The kind of the stored value. Undefined is the default (zero) and marks data types with
        /// no mapping.
        /// </summary>
        public enum ValueProperty
        {
            Undefined,
            Text,
            Boolean,
            Integer,
            Float,
            Date,
            Time,
            Timestamp,
            Lookup,
            Lookups,
            

            Null
        }

        /// <summary>
        /// Stays Undefined until a setter runs. The kind is not itself a data member; it is rebuilt
        /// from whichever typed member the deserializer assigns.
        /// </summary>
        public ValueProperty valueProperty { get; private set; }

        /// <summary>
        /// Leaves Value null and the kind Undefined until a setter or SetValue runs.
        /// </summary>
        public JsonValueAdaptor()
        {
        }

        public JsonValueAdaptor(MFDataType dataType, object value)
        {
            this.SetValue(dataType, value);
        }

        /// <summary>
        /// Dispatches on the mapped kind. For example, (MFDatatypeInteger64, 5) goes to Integer,
        /// which stores 5L.
        /// </summary>
        public void SetValue(MFDataType dataType, object value)
        {
            if (value == null || value.GetType() == typeof(DBNull))
            {
                IsNull = true;
                return;
            }

            // The indexer throws KeyNotFoundException for a data type missing from the map.
            ValueProperty prop = propsByValueType[dataType];
            if (prop == ValueProperty.Boolean)
            {
                this.Boolean = value;
            }
            else if(prop == ValueProperty.Text)
            {
                this.Text = value;
            }
            else if (prop == ValueProperty.Integer)
            {
                this.Integer = value;
            }
            else if (prop == ValueProperty.Float)
            {
                this.Float = value;
            }
            else if (prop == ValueProperty.Date)
            {
                this.Date = value;
            }
            else if (prop == ValueProperty.Time)
            {
                this.Time = value;
            }
            else if (prop == ValueProperty.Timestamp)
            {
                this.Timestamp = value;
            }
            else if (prop == ValueProperty.Lookup)
            {
                this.Lookup = value;
            }
            else if (prop == ValueProperty.Lookups)
            {
                this.Lookups = value;
            }
            else
            {
                // Reached for the Undefined kind, which covers uninitialized and ACL data types.
                throw new NotImplementedException();
            }
        }

        private void AssertNotNull(object value)
        {
            if (value == null || value.GetType() == typeof(DBNull))
            {
                throw new InvalidOperationException(TextResources.IllegalNullValueSettings);
            }
        }

        /// <summary>
        /// Several data types share one kind: both integer widths map to Integer, both text types
        /// to Text, and FILETIME shares Timestamp.
        /// </summary>
        private static Dictionary<MFDataType, ValueProperty> propsByValueType = new Dictionary<MFDataType, ValueProperty>()
        {
            { MFDataType.MFDatatypeUninitialized,   ValueProperty.Undefined },
            { MFDataType.MFDatatypeACL,             ValueProperty.Undefined },
            { MFDataType.MFDatatypeBoolean,         ValueProperty.Boolean },
            { MFDataType.MFDatatypeDate,            ValueProperty.Date },
            { MFDataType.MFDatatypeTimestamp,       ValueProperty.Timestamp },
            { MFDataType.MFDatatypeFloating,        ValueProperty.Float },
            { MFDataType.MFDatatypeMultiSelectLookup,ValueProperty.Lookups },
            { MFDataType.MFDatatypeInteger,         ValueProperty.Integer },
            { MFDataType.MFDatatypeInteger64,       ValueProperty.Integer },
            { MFDataType.MFDatatypeLookup,          ValueProperty.Lookup },
            { MFDataType.MFDatatypeMultiLineText,   ValueProperty.Text },
            { MFDataType.MFDatatypeText,            ValueProperty.Text },
            { MFDataType.MFDatatypeTime,            ValueProperty.Time },
            { MFDataType.MFDatatypeFILETIME,        ValueProperty.Timestamp }
        };



    }
}
