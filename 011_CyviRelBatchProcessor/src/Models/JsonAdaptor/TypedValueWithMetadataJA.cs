/*
 * Converts an M-Files typed value with metadata to and from JSON, keeping its data type, value and
 * metadata. LoadApiObject chooses a JSON form by data type: lookup adaptors for single and
 * multi-select lookups, a local DateTime for timestamps, and the raw value for other types.
 * ToApiObject reverses the same choice. The Value property stores through the JsonValueAdaptor
 * using the current DataType, so DataType has to be set before Value.
 */
using System;
using System.Collections.Generic;
using MFilesAPI;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.Serialization;
using SolviVio.Configuration.JsonAdaptor;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain.Dashboards;

namespace CyviRel.BatchProcessor.Models.JsonAdaptor
{

    [Serializable]
    [DataContract]
    [JsonConfEditor(TypeEditor = "typedValueAdapter", UsesAdapter = true)]
    public class TypedValueWithMetadataJA : MFJsonObjectAdaptor<TypedValueWithMetadata>
    {

        public TypedValueWithMetadataJA() 
            : this(new TypedValueWithMetadataClass())
        { }

        public TypedValueWithMetadataJA(TypedValueWithMetadata typedValue) : base(typedValue)
        {
        }

        /// <summary>
        /// Newtonsoft deserializes this using the names dataType, value and metadata.
        /// </summary>
        public static TypedValueWithMetadataJA FromJson(string json)
        {
            return JsonConvert.DeserializeObject<TypedValueWithMetadataJA>(json);
        }


        /// <summary>
        /// DataType is set first because the Value setter passes it to the adaptor, and a new
        /// JsonValueAdaptor replaces any earlier one before a value is stored. Timestamps become
        /// local DateTime values, FILETIME throws ArgumentException, and any other type stores the
        /// raw value.
        /// </summary>
        public override void LoadApiObject(TypedValueWithMetadata typedValue)
        {
            if (typedValue == null)
                throw new ArgumentNullException("typedValue");
            DataType = typedValue.DataType;
            Metadata = new TypedValueMetadataJA(typedValue.Metadata);
            ValueAdaptor = new JsonValueAdaptor();
            // A NULL value clears both Value and Metadata, so a NULL never carries metadata.
            if (typedValue.IsNULL())
            {
                Value = null;
                Metadata = null;
            }
            else if (typedValue.DataType == MFDataType.MFDatatypeLookup)
                Value = new LookupWithMetadataJA(typedValue.GetValueAsLookup());
            else if (typedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
                Value = new LookupsWithMetadataJA(typedValue.GetValueAsLookups());
            else if (typedValue.DataType == MFDataType.MFDatatypeTimestamp)
                Value = typedValue.GetValueAsTimestamp().ToDateTime(DateTimeKind.Local);
            else if (typedValue.DataType == MFDataType.MFDatatypeFILETIME)
                throw new ArgumentException("Unsupported data type.");
            else
                Value = typedValue.Value;
        }

        /// <summary>
        /// Delegates to the overload below with negateGroups turned off.
        /// </summary>
        public override TypedValueWithMetadata ToApiObject(Vault vault = null)
        {
            return this.ToApiObject(vault, false);
        }

        /// <summary>
        /// Reverses LoadApiObject: a typed NULL for a null Value, lookups rebuilt with vault
        /// resolution and optional group negation, and a local timestamp from a DateTime.
        /// </summary>
        public TypedValueWithMetadata ToApiObject(Vault vault, bool negateGroups)
        {
            var typedValue = new TypedValueWithMetadataClass();
            // An uninitialized data type returns an empty typed value, and the metadata is skipped
            // as well.
            if (DataType == MFDataType.MFDatatypeUninitialized)
                return typedValue;
            if (Metadata != null)
                typedValue.Metadata = Metadata.ToApiObject(vault);
            // Value has to match DataType, or the cast throws InvalidCastException: a
            // LookupWithMetadataJA for a lookup, a LookupsWithMetadataJA for a multi-select
            // lookup, and a DateTime for a timestamp.
            if (Value == null)
                typedValue.SetValueToNULL(DataType);
            else if (DataType == MFDataType.MFDatatypeLookup)
                typedValue.SetValueToLookup(((LookupWithMetadataJA)Value).ToApiObject(vault, negateGroups));
            else if (DataType == MFDataType.MFDatatypeMultiSelectLookup)
                typedValue.SetValueToMultiSelectLookup(((LookupsWithMetadataJA)Value).ToApiObject(vault, negateGroups));
            else if (DataType == MFDataType.MFDatatypeTimestamp)
                typedValue.SetValue(DataType, ((DateTime)Value).ToTimestamp(DateTimeKind.Local));
            else if (DataType == MFDataType.MFDatatypeFILETIME)
                throw new ArgumentException("Unsupported data type.");
            else
                typedValue.SetValue(DataType, Value);
            return typedValue;
        }

        /// <summary>
        /// Adds the findings of a nested lookup or lookups adaptor under the path plus ".value",
        /// e.g. "items" becomes "items.value".
        /// </summary>
        public override IEnumerable<ValidationFinding> Validate(Vault vault, string path)
        {
            System.Collections.Generic.List<ValidationFinding> list = new System.Collections.Generic.List<ValidationFinding>();
            list.AddRange(base.Validate(vault, path));
            if (ValueAdaptor.Lookup is LookupJA)
                list.AddRange(((LookupJA)ValueAdaptor.Lookup).Validate(vault, path + ".value"));
            if (ValueAdaptor.Lookups is LookupsJA)
                list.AddRange(((LookupsJA)ValueAdaptor.Lookups).Validate(vault, path + ".value"));
            return list;
        }

        #region Properties

        [DataMember(Order = 1, Name = "dataType")]
        [JsonConverter(typeof(MFEnumJsonConverter))]
        public MFDataType DataType { get; set; }

        /// <summary>
        /// This property is not serialized itself; its data is written out through ValueAdaptor.
        /// </summary>
        [JsonIgnore]
        public object Value
        {
            get => ValueAdaptor.Value;
            set => ValueAdaptor.SetValue(DataType, value);
        }

        [DataMember(Order = 2, Name = "value")]
        public JsonValueAdaptor ValueAdaptor { get; set; }

        [DataMember(Order = 3, Name = "metadata", EmitDefaultValue = false)]
        public TypedValueMetadataJA Metadata { get; set; }

        /// <summary>
        /// Newtonsoft skips this member, but it remains a DataContract member.
        /// </summary>
        [DefaultValue("(hidden)")]
        [DataMember(Order = 4, Name = "displayValue", EmitDefaultValue = false)]
        [JsonIgnore]
        public string DisplayValue { get; set; }

        /// <summary>
        /// Computed from the adaptor each time it is read, not stored; Newtonsoft skips it.
        /// </summary>
        [DataMember(Order = 3, Name = "isNull", EmitDefaultValue = false)]
        [JsonIgnore]
        public bool IsNull => ValueAdaptor.IsNull;

        #endregion Properties

    }
}
