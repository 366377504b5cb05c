/*
 * Describes how one source column of an external object type maps to M-Files, and carries the
 * DataContract and configuration-editor attributes that control how the mapping is saved and
 * edited. The mapping type lives in one of two nullable fields: one for real object types and one
 * for value lists. The constructor chosen decides which of the two is set. MappingType reads and
 * writes through whichever field holds a value, and Equals compares only the fields that matter
 * for that mapping type. TargetPropertyDatatypes derives the M-Files datatypes a column may be
 * mapped to from the numeric SourceType.
 */
using CyviRel.Extensibility.ExternalObjectTypes;
using SolviVio.Configuration;
using MFilesAPI;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
    /// <summary>
    /// Describes column mapping for an external object type.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContract]
    [SolviVio.Configuration.PreviewableTextEditor
    (
        NameMember = "sourceColumnName",
        PreviewSources = new string[] { "._children{ .key == 'objectTypeMappingType' }", "._children{ .key == 'valueListMappingType' }", "._children{ .key == 'targetProperty' }" },
        PreviewTemplate = "{0}{1}{2}",
        PreviewUnsetTexts = new string[] { "", "", "" },
        PreviewValueFormats = new string[] { null, null, ": {0}" },
        UseNonPublicMembers = true
    )]
    public partial class ColumnMappingData
        : ColumnMapping
        , System.IEquatable<ColumnMappingData>
    {

        /// <summary>
        /// The name of the source column for the mapping.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "sourceColumnName", IsRequired = false, EmitDefaultValue = false, Order = 1)]
        [SolviVio.Configuration.JsonConfEditor(Label = "Source Column", IsRequired = true, HelpText = "Specify the name of the column to be mapped to M-Files.")]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public override string SourceColumnName { get; set; }

        /// <summary>
        /// The type of the source column for the mapping.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "sourceType", IsRequired = false, EmitDefaultValue = false, Order = 2)]
        [SolviVio.Configuration.JsonConfEditor(Label = "Source Type", Hidden = true)]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public override int SourceType { get; set; }

        /// <summary>
        /// The data types of the properties that the source column can be mapped to.
        /// </summary>
        [IgnoreDataMember]
        public virtual IEnumerable<int> TargetPropertyDatatypes
        {
            get
            {
                // The iterator is lazy, so SourceType is read each time the sequence is
                // enumerated, not when the property is read. A SourceType that matches no case
                // below, including any value outside the listed ColumnType members, yields an
                // empty sequence, so no target datatype is offered for that column.
                switch ((ColumnType)SourceType)
                {
                    // A boolean column can only be mapped to a boolean property, unlike the
                    // numeric and text columns, which accept several datatypes.
                    case ColumnType.Boolean:
                        yield return (int)MFDataType.MFDatatypeBoolean;
                        break;
                    // All signed and unsigned integer widths share one list. For these columns,
                    // and for the floating and decimal groups below, the datatype that matches the
                    // column directly is yielded first.
                    case ColumnType.SmallInt:
                    case ColumnType.Integer:
                    case ColumnType.TinyInt:
                    case ColumnType.UnsignedTinyInt:
                    case ColumnType.UnsignedSmallInt:
                    case ColumnType.UnsignedInt:
                    case ColumnType.BigInt:
                    case ColumnType.UnsignedBigInt:
                        // For example, an Integer column yields Integer, Boolean, Floating, Text,
                        // MultiLineText, Lookup and MultiSelectLookup, in that order, which is
                        // seven datatypes in total.
                        yield return (int)MFDataType.MFDatatypeInteger;
                        yield return (int)MFDataType.MFDatatypeBoolean;
                        yield return (int)MFDataType.MFDatatypeFloating;
                        yield return (int)MFDataType.MFDatatypeText;
                        yield return (int)MFDataType.MFDatatypeMultiLineText;
                        yield return (int)MFDataType.MFDatatypeLookup;
                        yield return (int)MFDataType.MFDatatypeMultiSelectLookup;
                        break;
                    // Single and Double yield the same seven datatypes as the integer group, but
                    // with Floating first instead of Integer.
                    case ColumnType.Single:
                    case ColumnType.Double:
                        yield return (int)MFDataType.MFDatatypeFloating;
                        yield return (int)MFDataType.MFDatatypeBoolean;
                        yield return (int)MFDataType.MFDatatypeInteger;
                        yield return (int)MFDataType.MFDatatypeText;
                        yield return (int)MFDataType.MFDatatypeMultiLineText;
                        yield return (int)MFDataType.MFDatatypeLookup;
                        yield return (int)MFDataType.MFDatatypeMultiSelectLookup;
                        break;
                    // Currency and decimal-style columns yield six datatypes: the floating-point
                    // list without Boolean.
                    case ColumnType.Currency:
                    case ColumnType.Decimal:
                    case ColumnType.Numeric:
                    case ColumnType.VarNumeric:
                        yield return (int)MFDataType.MFDatatypeFloating;
                        yield return (int)MFDataType.MFDatatypeInteger;
                        yield return (int)MFDataType.MFDatatypeText;
                        yield return (int)MFDataType.MFDatatypeMultiLineText;
                        yield return (int)MFDataType.MFDatatypeLookup;
                        yield return (int)MFDataType.MFDatatypeMultiSelectLookup;
                        break;
                    // Date and timestamp columns accept date, time and timestamp properties.
                    // Time-only columns below accept just time.
                    case ColumnType.Date:
                    case ColumnType.DBDate:
                    case ColumnType.DBTimeStamp:
                        yield return (int)MFDataType.MFDatatypeDate;
                        yield return (int)MFDataType.MFDatatypeTime;
                        yield return (int)MFDataType.MFDatatypeTimestamp;
                        break;
                    // A time-only column yields a single datatype, Time.
                    case ColumnType.DBTime:
                    case ColumnType.DBTime2:
                        yield return (int)MFDataType.MFDatatypeTime;
                        break;
                    // Character and string-like columns yield the text and lookup datatypes,
                    // followed by Boolean and Integer, which gives six in total.
                    case ColumnType.BSTR:
                    case ColumnType.IUnknown:
                    case ColumnType.Char:
                    case ColumnType.WChar:
                        yield return (int)MFDataType.MFDatatypeText;
                        yield return (int)MFDataType.MFDatatypeMultiLineText;
                        yield return (int)MFDataType.MFDatatypeLookup;
                        yield return (int)MFDataType.MFDatatypeMultiSelectLookup;
                        yield return (int)MFDataType.MFDatatypeBoolean;
                        yield return (int)MFDataType.MFDatatypeInteger;
                        break;
                    // Guid columns get the four text and lookup datatypes, without the Boolean and
                    // Integer that character columns also allow.
                    case ColumnType.Guid:
                        yield return (int)MFDataType.MFDatatypeText;
                        yield return (int)MFDataType.MFDatatypeMultiLineText;
                        yield return (int)MFDataType.MFDatatypeLookup;
                        yield return (int)MFDataType.MFDatatypeMultiSelectLookup;
                        break;
                }
            }
        }        

        /// <inheritdoc />
        public override ColumnMappingType MappingType
        {
            get
            {
                // The object-type field wins if both fields are set, which happens after the
                // setter runs on an instance with neither field set. The enum value is cast by its
                // numeric value.
                if (ObjectTypeMappingType.HasValue)
                    return (ColumnMappingType)ObjectTypeMappingType.Value;
                if (ValueListMappingType.HasValue)
                    return (ColumnMappingType)ValueListMappingType.Value;
                // A default-constructed instance has both fields null, so it reports Ignore until
                // a mapping type is assigned.
                return ColumnMappingType.Ignore;
            }
            set
            {
                // The setter writes only into the field that already has a value. This keeps an
                // object-type mapping from becoming a value-list mapping, and the other way round.
                if (ObjectTypeMappingType.HasValue)
                    ObjectTypeMappingType = (ObjectTypeColumnMappingType)value;
                else if (ValueListMappingType.HasValue)
                    ValueListMappingType = (ValueListColumnMappingType)value;
                else
                {
                    // When neither field is set, both receive the same numeric value. For example,
                    // on an instance from the default constructor, assigning MappingType fills
                    // both fields; from then on the getter and the setter use the object-type
                    // field.
                    ObjectTypeMappingType = (ObjectTypeColumnMappingType)value;
                    ValueListMappingType = (ValueListColumnMappingType)value;
                }
            }
        }

        /// <summary>
        /// The mapping type.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "objectTypeMappingType", IsRequired = false, EmitDefaultValue = false, Order = 3)]
        [JsonConfEditor(Label = "Mapping Type", DefaultValue = ObjectTypeColumnMappingType.Ignore,
            HelpText = "Specifies how the source column is mapped to M-Files.\n\n" +
            " - Ignore: The source column is not mapped.\n" +
            " - Object ID: The source column is mapped as the external object ID.\n" +
            " - Property: The source column is mapped as an M-Files property. To use this mapping type, specify the \"Target Property\" setting.")]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal ObjectTypeColumnMappingType? ObjectTypeMappingType { get; set; }

        /// <summary>
        /// The mapping type.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "valueListMappingType", IsRequired = false, EmitDefaultValue = false, Order = 3)]
        [JsonConfEditor(Label = "Mapping Type", DefaultValue = ValueListColumnMappingType.Ignore,
            HelpText = "Specifies how the source column is mapped to M-Files.\n\n" +
            " - Ignore: The source column is not mapped.\n" +
            " - Object ID: The source column is mapped as the external object ID.\n" +
            " - Name or Title: The source column is mapped as the name of the value list item.\n" +
            " - Owner: The source column is mapped as the ID of the owner value list item. You can use this mapping type if the value list has hierarchical relationships to another value lists.\n" +
            " - Parent: The source column is mapped as the ID of the value list's parent item. You can use this mapping type if the value list has internal hierarchy.")]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal ValueListColumnMappingType? ValueListMappingType { get; set; }

        /// <summary>
        /// The ID of the property definition that the column is mapped to.
        /// </summary>
        public override int? TargetPropertyDefId
        {
            // Returns null both when TargetProperty is null and when
            // MFIdentifier.IsNullOrUnresolved reports it as unresolved, so a caller never gets an
            // ID that has not been resolved.
            get => MFIdentifier.IsNullOrUnresolved(TargetProperty) ? (int?)null : TargetProperty.ID;
            // An integer ID is wrapped through MFIdentifier's explicit conversion. Assigning null
            // clears TargetProperty entirely.
            set => TargetProperty = value.HasValue ? (MFIdentifier)value.Value : null;
        }

        /// <summary>
        /// The property definition that the column is mapped to.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "targetProperty", IsRequired = false, EmitDefaultValue = false, Order = 4)]
        [JsonConfEditor(Label = "Target Property", Hidden = true, ShowWhen = ".parent._children{ .key == 'objectTypeMappingType' && .value == 'Property' }",
            Options = "{ 'liveDatatype': { 'id': 'target', args: [ 'sourceColumnName' ] } }")]
        [SolviVio.Configuration.MFPropertyDef(AllowEmpty = true, Required = false)]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public virtual MFIdentifier TargetProperty { get; set; }

        /// <summary>
        /// A flag that indicates whether the column mapping is used in update operations.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "update", IsRequired = false, EmitDefaultValue = false, Order = 5)]
        [JsonConfEditor(Label = "Use in Update Operation", HelpText = "If this is set to \"Yes\", this mapping is used in update operations.",
            DefaultValue = false, Hidden = true, ShowWhen = ".parent._children{ .key == 'objectTypeMappingType' && .value == 'Property' }")]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public override bool Update { get; set; }

        /// <summary>
        /// A flag that indicates whether the column mapping is used in insert operations.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "insert", IsRequired = false, EmitDefaultValue = false, Order = 6)]
        [JsonConfEditor(Label = "Use in Insert Operation", HelpText = "If this is set to \"Yes\", this mapping is used in insert operations.",
            DefaultValue = false, Hidden = true, ShowWhen = ".parent._children{ ( .key == 'objectTypeMappingType' && .value == 'Property' ) || ( .key == 'valueListMappingType' && .value == 'NameOrTitle' || .value == 'Owner' || .value == 'Parent' ) }")]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public override bool Insert { get; set; }

        /// <summary>
        /// The ordinal of the mapping.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "ordinal", IsRequired = false, EmitDefaultValue = true, Order = 7)]
        [JsonConfEditor(Label = "Ordinal", Hidden = true)]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public override int Ordinal { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ColumnMappingData()
        {

        }

        /// <summary>
        /// Constructor that creates an empty mapping.
        /// </summary>
        /// <param name="realObjectType">If true, the mapping is created for a real object type. Otherwise the mapping is created for a value list.</param>
        public ColumnMappingData(bool realObjectType)
        {
            // Exactly one of the two nullable fields gets a value, set to Ignore. Because both
            // fields are marked EmitDefaultValue = false, the null field is left out of the
            // serialized form, and the set field decides which kind of mapping MappingType reads
            // and writes.
            if (realObjectType)
            {
                ObjectTypeMappingType = ObjectTypeColumnMappingType.Ignore;
                ValueListMappingType = null;
            }
            else
            {
                ObjectTypeMappingType = null;
                ValueListMappingType = ValueListColumnMappingType.Ignore;
            }
        }

        /// <summary>
        /// Constructor that copies the column mapping.
        /// </summary>
        /// <param name="columnMapping">The object that contains the column mapping.</param>
        public ColumnMappingData(global::CyviRel.Extensibility.ExternalObjectTypes.ColumnMapping columnMapping)
        {
            // The instance is filled from the given mapping through CopyFrom instead of by
            // assigning its fields here.
            CopyFrom(columnMapping);
        }

        /// <summary>
        /// Copies the settings from the specified object.
        /// </summary>
        /// <param name="columnMapping">The object that contains the column mapping.</param>
        public virtual void CopyFrom(ColumnMappingData columnMapping)
        {
            // Every serialized field is copied, both nullable mapping-type fields included, so the
            // copy keeps the source's kind of mapping. A null argument throws a
            // NullReferenceException on this first access.
            SourceColumnName = columnMapping.SourceColumnName;
            SourceType = columnMapping.SourceType;
            ObjectTypeMappingType = columnMapping.ObjectTypeMappingType;
            ValueListMappingType = columnMapping.ValueListMappingType;
            // TargetProperty is assigned by reference, so after the copy both instances share the
            // same MFIdentifier object.
            TargetProperty = columnMapping.TargetProperty;
            Update = columnMapping.Update;
            Insert = columnMapping.Insert;
            Ordinal = columnMapping.Ordinal;
        }

        /// <summary>
        /// Test whether another object has the same properties as this instance.
        /// </summary>
        /// <param name="other">The other object.</param>
        /// <returns>True if the other object is equal to this instance, false otherwise.</returns>
        public bool Equals(ColumnMappingData other)
        {
            // A null argument is never equal. The comparison uses reference equality, because no
            // equality operator is defined in this class.
            if (other == null)
                return false;

            // These four fields are compared for every mapping type. MappingType is resolved
            // through the field-precedence rules of its getter.
            if (MappingType != other.MappingType
                || SourceColumnName != other.SourceColumnName
                || SourceType != other.SourceType
                || Ordinal != other.Ordinal)
                return false;

            // Insert and Update are compared only for mapping types other than Ignore and
            // ObjectId. For example, two Ignore mappings with different Insert flags are still
            // equal.
            if (MappingType != ColumnMappingType.Ignore && MappingType != ColumnMappingType.ObjectId)
            {
                if (Insert != other.Insert
                    || Update != other.Update)
                    return false;
            }

            if (MappingType == ColumnMappingType.Property)
            {
                // Only the property IDs are compared, through null-conditional access. Two null
                // targets compare as equal, while a null target and a non-null target do not.
                if (TargetProperty?.ID != other.TargetProperty?.ID)
                    return false;
            }

            // Fields not checked above, such as Insert and Update for Ignore mappings, or
            // TargetProperty for mappings other than Property, do not affect equality.
            return true;
        }

    }
}
