/*
 * Carries a column mapping between processes. Each abstract ColumnMapping property is overridden
 * to read and write a matching public "Data" auto-property. Those properties carry DataMember
 * attributes named after the interface properties, so data contract serialization and
 * [Serializable] serialization both see plain values. The clone constructor copies every mapped
 * value from any ColumnMapping into a new instance.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalObjectTypes
{
    /// <summary>
    /// Concrete implementation of the <see cref="ColumnMapping"/> class for cross-process transportation.
    /// </summary>
    [DataContract]
    [Serializable]
    public class SerializableColumnMapping : ColumnMapping
    {
        #region IColumnMapping implementation. These are just serializable wrappers.

        /// <summary>
        /// See <see cref="IColumnMapping.SourceColumnName"/>.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "SourceColumnName")]
        public string SourceColumnNameData { get; set; }

        /// <summary>
        /// See <see cref="IColumnMapping.SourceType"/>.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "SourceType")]
        public int SourceTypeData { get; set; }

        /// <summary>
        /// See <see cref="IColumnMapping.MappingType"/>.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "MappingType")]
        public ColumnMappingType MappingTypeData { get; set; }

        /// <summary>
        /// See <see cref="IColumnMapping.TargetPropertyDefId"/>.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "TargetPropertyDefId")]
        public int? TargetPropertyDefIdData { get; set; }

        /// <summary>
        /// See <see cref="IColumnMapping.Update"/>.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "Update")]
        public bool UpdateData { get; set; }

        /// <summary>
        /// See <see cref="IColumnMapping.Insert"/>.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "Insert")]
        public bool InsertData { get; set; }

        /// <summary>
        /// See <see cref="IColumnMapping.Ordinal"/>.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "Ordinal")]
        public int OrdinalData { get; set; }


        #endregion


        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SerializableColumnMapping()
        {
        }

        /// <summary>
        /// Clone constructor.
        /// </summary>
        /// <param name="local">Cloning source.</param>
        public SerializableColumnMapping(ColumnMapping local)
        {
            // Copies all seven values. A property added to ColumnMapping must also be added here
            // and as a Data property, or it is lost in transport.
            this.SourceColumnNameData = local.SourceColumnName;
            this.SourceTypeData = local.SourceType;
            this.MappingTypeData = local.MappingType;
            this.TargetPropertyDefIdData = local.TargetPropertyDefId;
            this.UpdateData = local.Update;
            this.InsertData = local.Insert;
            this.OrdinalData = local.Ordinal;
        }

        #endregion


        #region Overriding abstract implementation of IColumnMapping

        /// <summary>
        /// Each override only forwards to its Data property, so reading or setting through either
        /// name uses the same stored value.
        /// </summary>
        public override string SourceColumnName
        {
            get { return SourceColumnNameData; }
            set { SourceColumnNameData = value; }
        }

        public override int SourceType
        {
            get { return SourceTypeData; }
            set { SourceTypeData = value; }
        }

        public override ColumnMappingType MappingType
        {
            get { return MappingTypeData; }
            set { MappingTypeData = value; }
        }

        /// <summary>
        /// With EmitDefaultValue set to false, a null, zero or false value is left out of data
        /// contract output and comes back as the same default. For example, a null
        /// TargetPropertyDefId is omitted and reads back as null.
        /// </summary>
        public override int? TargetPropertyDefId
        {
            get { return TargetPropertyDefIdData; }
            set { TargetPropertyDefIdData = value; }
        }

        public override bool Update
        {
            get { return UpdateData; }
            set { UpdateData = value; }
        }

        public override bool Insert
        {
            get { return InsertData; }
            set { InsertData = value; }
        }

        /// <summary>
        /// An Ordinal of 0 is likewise not written, yet it still deserializes to 0.
        /// </summary>
        public override int Ordinal
        {
            get { return OrdinalData; }
            set { OrdinalData = value; }
        }

        #endregion
    }
}
