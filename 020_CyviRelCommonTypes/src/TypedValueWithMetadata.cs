namespace CyviRel.Common.Types
{
    using CyviRel.Common.Types.Attributes;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// A sequence value consisting of a DataType Enum and a value.
    /// </summary>
    [DataContract]
    [Serializable]
    [NativeType("CMF_TypedValueWithMetadata", CustomSerializer = true)]
    public class TypedValueWithMetadata : TypedValue
    {
        /// <inheritdoc cref = "TypedValue.Value" />
        [DataMember]
        new public ValueDataWithMetadata Value
        {
            // Returns null only while DataType is Uninitialized; otherwise a missing value is
            // created on first read from what a base constructor stored in the base Value, so the
            // object initializers below ("Value = { ... }") always fill a live instance once
            // DataType has been set.
            get
            {
                if (this.DataType == DataType.Uninitialized)
                    return null;
                
                if (this.value == null)
                    this.value = new ValueDataWithMetadata(base.Value);

                return this.value;
            }
            set
            {
                this.value = value;
            }
        }
        private ValueDataWithMetadata value;

        /// <summary>
        /// Constructs a boolean typed value with the metadata
        /// </summary>
        public static TypedValueWithMetadata Boolean(bool value, TypedValueMetadata metadata)
        {
            // DataType must be assigned before Value in these initializers, because reading Value
            // while the type is still Uninitialized returns null and the nested assignment would
            // throw.
            return new TypedValueWithMetadata() { DataType = DataType.Boolean, Value = { Boolean = value, Metadata = metadata } };
        }

        /// <summary>
        /// Constructs a date typed value with the metadata
        /// </summary>
        public static TypedValueWithMetadata Date(DateTime value, TypedValueMetadata metadata)
        {
            return new TypedValueWithMetadata() { DataType = DataType.Date, Value = { DateTime = value, Metadata = metadata } };
        }

        /// <summary>
        /// Constructs a filetime typed value with the metadata
        /// </summary>
        public static TypedValueWithMetadata Filetime(DateTime value, TypedValueMetadata metadata)
        {
            return new TypedValueWithMetadata() { DataType = DataType.Filetime, Value = { DateTime = value, Metadata = metadata } };
        }

        /// <summary>
        /// Constructs a fixed point typed value with the metadata
        /// </summary>
        public static TypedValueWithMetadata FixedPoint(int value, TypedValueMetadata metadata)
        {
            return new TypedValueWithMetadata() { DataType = DataType.FixedPoint, Value = { Integer = value, Metadata = metadata } };
        }

        /// <summary>
        /// Constructs a floating point typed value with the metadata
        /// </summary>
        public static TypedValueWithMetadata FloatingPoint(double value, TypedValueMetadata metadata)
        {
            return new TypedValueWithMetadata() { DataType = DataType.FloatingPoint, Value = { FloatingPoint = value, Metadata = metadata } };
        }

        /// <summary>
        /// Constructs an integer typed value with the metadata
        /// </summary>
        public static TypedValueWithMetadata Integer(int value, TypedValueMetadata metadata)
        {
            return new TypedValueWithMetadata() { DataType = DataType.Integer, Value = { Integer = value, Metadata = metadata } };
        }

        /// <summary>
        /// Constructs a lookup typed value with the metadata
        /// </summary>
        public static TypedValueWithMetadata Lookup(LookupWithMetadata value)
        {
            // Lookup and MultiselectLookup values take no separate metadata argument; the metadata
            // travels inside each LookupWithMetadata.
            return new TypedValueWithMetadata() { DataType = DataType.Lookup, Value = { Lookup = value } };
        }

        /// <summary>
        /// Constructs a multiline text typed value with the metadata
        /// </summary>
        public static TypedValueWithMetadata MultilineText(string value, TypedValueMetadata metadata)
        {
            return new TypedValueWithMetadata() { DataType = DataType.MultilineText, Value = { Text = value, Metadata = metadata } };
        }
        
        /// <summary>
        /// Constructs a multiselect lookup typed value.
        /// </summary>
        public static TypedValueWithMetadata MultiselectLookup(params LookupWithMetadata[] value)
        {
            return new TypedValueWithMetadata() { DataType = DataType.MultiselectLookup, Value = { Lookups = value } };
        }

        /// <summary>
        /// Constructs a multiselect lookup typed value.
        /// </summary>
        public static TypedValueWithMetadata MultiselectLookup(System.Collections.Generic.IEnumerable<LookupWithMetadata> value)
        {
            // The sequence is copied into an array here, so later changes to the source collection
            // do not reach this value; a null sequence throws.
            return new TypedValueWithMetadata() { DataType = DataType.MultiselectLookup, Value = { Lookups = value.ToArray() } };
        }

        /// <summary>
        /// Constructs a text typed value with the metadata
        /// </summary>
        public static TypedValueWithMetadata Text(string value, TypedValueMetadata metadata)
        {
            return new TypedValueWithMetadata() { DataType = DataType.Text, Value = { Text = value, Metadata = metadata } };
        }

        /// <summary>
        /// Constructs a time typed value with the metadata
        /// </summary>
        public static TypedValueWithMetadata Time(DateTime value, TypedValueMetadata metadata)
        {
            return new TypedValueWithMetadata() { DataType = DataType.Time, Value = { DateTime = value, Metadata = metadata } };
        }

        /// <summary>
        /// Constructs a timestamp typed value with the metadata
        /// </summary>
        public static TypedValueWithMetadata Timestamp(DateTime value, TypedValueMetadata metadata)
        {
            return new TypedValueWithMetadata() { DataType = DataType.Timestamp, Value = { DateTime = value, Metadata = metadata } };
        }

        /// <summary>
        /// Creates a Lookup or MultiselectLookup TypedValue given a single lookup.
        /// </summary>
        /// <param name="dataType">The data type (MultiselectLookup or Lookup).</param>
        /// <param name="value">The single lookup.</param>
        public TypedValueWithMetadata(DataType dataType, LookupWithMetadata value)
        {
            // The type is set first so the Value getter below creates the data instead of
            // returning null.
            this.DataType = dataType;

            if (dataType == DataType.Lookup)
            {
                this.Value.Lookup = value;
            }
            else if (dataType == DataType.MultiselectLookup)
            {
                this.Value.Lookups = new LookupWithMetadata[] { value };
            }
            else
            {
                // Any type other than Lookup or MultiselectLookup is rejected, even though the
                // DataType has already been assigned.
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Constructs a string type value.
        /// </summary>
        /// <remarks>Supported types: Text, MultilineText</remarks>
        public TypedValueWithMetadata(DataType type, string displayValue, TypedValueMetadata metadata = null) : base(type, displayValue)
        {
            // Passing no metadata stores null, but the Metadata getter replaces null with an empty
            // TypedValueMetadata on the next read.
            this.Value.Metadata = metadata;
        }

        /// <summary>
        /// Constructs a date or time value.
        /// </summary>
        /// <remarks>Supported types: Date, Filetime, Time, Timestamp</remarks>
        public TypedValueWithMetadata(DataType type, DateTime value, TypedValueMetadata metadata = null) : base(type, value)
        {
            this.Value.Metadata = metadata;
        }

        /// <summary>
        /// Constructs boolean value.
        /// </summary>
        public TypedValueWithMetadata(bool value, TypedValueMetadata metadata = null) : base(value)
        {
            this.Value.Metadata = metadata;
        }

        /// <summary>
        /// Constructs an integer value.
        /// </summary>
        /// <remarks>Supported types: Integer, FixedPoint</remarks>
        public TypedValueWithMetadata(int value, TypedValueMetadata metadata = null) : base(value)
        {
            this.Value.Metadata = metadata;
        }

        /// <summary>
        /// Constructs a floating-point value.
        /// </summary>
        public TypedValueWithMetadata(double value, TypedValueMetadata metadata = null) : base(value)
        {
            this.Value.Metadata = metadata;
        }

        public TypedValueWithMetadata()
        {
            // The parameterless constructor leaves DataType Uninitialized, so Value reads as null
            // here; the data is stored in the field and appears once a type is set.
            this.value = new ValueDataWithMetadata();
            this.value.Metadata = new TypedValueMetadata();
        }

        public TypedValueWithMetadata(TypedValue source, TypedValueMetadata metadata = null) : base(source)
        {
            // A source with metadata keeps its values in its own Value, which the base constructor
            // does not read.
            var sourceWithMetadata = source as TypedValueWithMetadata;
            if (sourceWithMetadata?.value != null)
                this.value = new ValueDataWithMetadata(sourceWithMetadata.value);
            this.Value.Metadata = metadata;
        }

        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "It is an error to use the unsupported type. We want to catch it as fast as possible.")]
        public override bool Equals(object obj)
        {
            // Reference-equal objects match before any type-specific comparison, so an unsupported
            // type compared with itself does not throw.
            if (this == obj)
                return true;

            TypedValueWithMetadata that = obj as TypedValueWithMetadata;
            if (that == null)
                return false;

            if (this.DataType != that.DataType)
                return false;
            // Value is null only for Uninitialized, and both sides already share a DataType, so
            // these checks decide equality for that type.
            if (this.Value == null && that.Value != null || this.Value != null && that.Value == null)
                return false;
            if (this.Value == null && that.Value == null)
                return true;

            // Metadata is not compared here, and GetHashCode leaves it out as well.
            switch (this.DataType)
            {
                case DataType.Text:
                    if (this.Value.Text != that.Value.Text)
                        return false;
                    break;
                case DataType.Integer:
                    if (this.Value.Integer != that.Value.Integer)
                        return false;
                    break;
                case DataType.Integer64:
                    if (this.Value.Integer != that.Value.Integer)
                        return false;
                    break;
                case DataType.Date:
                    if (this.Value.DateTime != that.Value.DateTime)
                        return false;
                    break;
                case DataType.Filetime:
                    if (this.Value.DateTime != that.Value.DateTime)
                        return false;
                    break;
                case DataType.Time:
                    if (this.Value.DateTime != that.Value.DateTime)
                        return false;
                    break;
                case DataType.Timestamp:
                    if (this.Value.DateTime != that.Value.DateTime)
                        return false;
                    break;
                case DataType.FloatingPoint:
                    if (this.Value.FloatingPoint != that.Value.FloatingPoint)
                        return false;
                    break;
                case DataType.FixedPoint:
                    if (this.Value.Integer != that.Value.Integer)
                        return false;
                    break;
                case DataType.MultiselectLookup:
                    // Element-wise comparison using each LookupWithMetadata's Equals; order and
                    // count must both match. A null Lookups array equals only another null array.
                    if (this.Value.Lookups == null || that.Value.Lookups == null
                        ? this.Value.Lookups != that.Value.Lookups
                        : !this.Value.Lookups.SequenceEqual(that.Value.Lookups))
                        return false;
                    break;
                case DataType.Lookup:
                    if (!object.Equals(this.Value.Lookup, that.Value.Lookup))
                        return false;
                    break;
                case DataType.MultilineText:
                    if (this.Value.Text != that.Value.Text)
                        return false;
                    break;
                case DataType.Acl:
                    if (this.Value.Integer != that.Value.Integer)
                        return false;
                    break;
                case DataType.Boolean:
                    if (this.Value.Boolean != that.Value.Boolean)
                        return false;
                    break;
                case DataType.Binary:
                    if (this.Value.Text != that.Value.Text)
                        return false;
                    break;
                // An unsupported DataType throws instead of returning false, so equality checks
                // fail fast on it.
                default:
                    throw new NotImplementedException("Unknown data type");
            }

            return true;
        }

        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "It is an error to use the unsupported type. We want to catch it as fast as possible.")]
        public override int GetHashCode()
        {
            // Combines value and type hashes as hash * 23 + part, starting from 17; int
            // overflow wraps silently because the project is not built with checked arithmetic.
            int hash = 17;
            int valueHash;
            switch (this.DataType)
            {
                case DataType.Text:
                    valueHash = this.Value?.Text?.GetHashCode() ?? 0;
                    break;
                case DataType.Integer:
                    valueHash = this.Value?.Integer?.GetHashCode() ?? 0;
                    break;
                case DataType.Integer64:
                    valueHash = this.Value?.Integer?.GetHashCode() ?? 0;
                    break;
                case DataType.Date:
                    valueHash = this.Value?.DateTime?.GetHashCode() ?? 0;
                    break;
                case DataType.Filetime:
                    valueHash = this.Value?.DateTime?.GetHashCode() ?? 0;
                    break;
                case DataType.Time:
                    valueHash = this.Value?.DateTime?.GetHashCode() ?? 0;
                    break;
                case DataType.Timestamp:
                    valueHash = this.Value?.DateTime?.GetHashCode() ?? 0;
                    break;
                case DataType.FloatingPoint:
                    valueHash = this.Value?.FloatingPoint?.GetHashCode() ?? 0;
                    break;
                case DataType.FixedPoint:
                    valueHash = this.Value?.Integer?.GetHashCode() ?? 0;
                    break;
                case DataType.MultiselectLookup:
                    // The hash is built from the elements in order, so arrays with equal contents
                    // give the same value.
                    valueHash = this.Value.Lookups?.Aggregate(17, (h, l) => (h * 23) + (l?.GetHashCode() ?? 0)) ?? 0;
                    break;
                case DataType.Lookup:
                    valueHash = this.Value.Lookup?.GetHashCode() ?? 0;
                    break;
                case DataType.MultilineText:
                    valueHash = this.Value.Text?.GetHashCode() ?? 0;
                    break;
                case DataType.Acl:
                    valueHash = this.Value.Integer.GetHashCode();
                    break;
                case DataType.Boolean:
                    valueHash = this.Value.Boolean.GetHashCode();
                    break;
                case DataType.Binary:
                    valueHash = this.Value.Text?.GetHashCode() ?? 0;
                    break;
                // Uninitialized has its own case here because Value is null for it and the cases
                // from MultiselectLookup down dereference Value without a null check.
                case DataType.Uninitialized:
                    valueHash = 0;
                    break;
                default:
                    throw new NotImplementedException("Unknown data type");
            }

            hash = (hash * 23) + valueHash;
            hash = (hash * 23) + this.DataType.GetHashCode();

            return hash;
        }

        public override string GetDisplayValue()
        {
            switch (this.DataType)
            {
                case DataType.Text:
                case DataType.MultilineText:
                    return this.Value.Text;
                case DataType.Integer:
                    return this.Value.Integer.ToString();
                case DataType.MultiselectLookup:
                    // Joins lookup names with "; "; an empty name adds no separator, e.g. names
                    // "A", "", "B" give "A; B".
                    string val = "";
                    foreach (LookupWithMetadata lookup in this.Value.Lookups)
                    {
                        if (!string.IsNullOrEmpty(val))
                        {
                            val += "; ";
                        }
                        val += lookup.Name;
                    }
                    return val;
                case DataType.Lookup:
                    return this.Value.Lookup?.Name;
                // Types without a case, such as dates and Boolean, display as an empty string.
                default:
                    return string.Empty;
            }
        }

        /// <inheritdoc cref = "M:TypedValue.ValueData" />
        [DataContract]
        [Serializable]
        public class ValueDataWithMetadata : ValueData
        {
            ///<summary>Represents a property value of type Lookup</summary>
            public LookupWithMetadata Lookup
            {
                // A single lookup is read from a one-element Lookups array; with zero or several
                // entries it reads as null.
                get { return Lookups == null ? null : Lookups.Length == 1 ? Lookups[0] : null; }
                // Assigning null still stores a one-element array containing null, not a null
                // array.
                set { this.Lookups = new LookupWithMetadata[] { value }; }
            }

            ///<summary>Represents a property value of type MultiselectLookup.</summary>
            [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Changing this would break the serialization format.")]
            [DataMember]
            public LookupWithMetadata[] Lookups
            {
                get { return this.lookupsWithMetadata; }
                set
                {
                    // Reset clears the values held by the base class before the new array is
                    // stored, so only one kind of value stays set.
                    Reset();
                    this.lookupsWithMetadata = value;
                }
            }
            private LookupWithMetadata[] lookupsWithMetadata;

            /// <summary>
            /// Constructs an empty instance.
            /// </summary>
            public ValueDataWithMetadata() { }

            /// <summary>
            /// Copies a value without metadata; its lookups become lookups without metadata.
            /// </summary>
            public ValueDataWithMetadata(ValueData source)
                : base(source)
            {
                this.lookupsWithMetadata = source.Lookups?.Select(
                    (Lookup lookup) => lookup == null ? null : new LookupWithMetadata(lookup, new ObjVerVersion(lookup.Version))
                ).ToArray();
            }

            public ValueDataWithMetadata(ValueDataWithMetadata source)
                : base(source)
            {
                if (source.lookupsWithMetadata != null)
                {
                    // Each lookup is copied without its metadata; the source's Metadata is not
                    // copied here.
                    this.lookupsWithMetadata = source.lookupsWithMetadata.Select(
                        (LookupWithMetadata lookup) => new LookupWithMetadata(lookup, (TypedValueMetadata)null)
                    ).ToArray();
                }
            }

            override protected void Reset()
            {
                base.Reset();
                this.lookupsWithMetadata = null;
            }

            [DataMember]
            public TypedValueMetadata Metadata
            {
                get
                {
                    // Never returns null: a missing metadata object is created on first read.
                    if (this.metadata == null)
                        this.metadata = new TypedValueMetadata();

                    return this.metadata;
                }
                set
                {
                    this.metadata = value;
                }
            }
            private TypedValueMetadata metadata;
        }

    }
}
