/*
 * Serializable form of SearchEngineContentLimits holding five uint limits, four of them sizes in
 * kilobytes and one a sub-file count. Each is a DataMember property named after the base member,
 * returned by its override and filled by the copy constructor from any SearchEngineContentLimits.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class SerializableSearchEngineContentLimits : SearchEngineContentLimits
    {
        /// <summary>
        /// Each limit is omitted from output when it is 0 and reads back as 0 when absent, so a
        /// round trip keeps the value.
        /// </summary>
        [DataMember(Name = nameof(MaxFieldLengthKb), EmitDefaultValue = false)]
        public uint MaxFieldLengthKbData { get; set; }

        [DataMember(Name = nameof(SamplingFieldLengthKb), EmitDefaultValue = false)]
        public uint SamplingFieldLengthKbData { get; set; }

        /// <summary>
        /// This one is a count, not a size in kilobytes like the other four limits.
        /// </summary>
        [DataMember(Name = nameof(MaxSubFileCount), EmitDefaultValue = false)]
        public uint MaxSubFileCountData { get; set; }

        [DataMember(Name = nameof(MaxTotalSubFileLengthKb), EmitDefaultValue = false)]
        public uint MaxTotalSubFileLengthKbData { get; set; }

        [DataMember(Name = nameof(MaxTotalFileDataLengthKb), EmitDefaultValue = false)]
        public uint MaxTotalFileDataLengthKbData { get; set; }

        public override uint MaxFieldLengthKb => MaxFieldLengthKbData;

        public override uint SamplingFieldLengthKb => SamplingFieldLengthKbData;

        public override uint MaxSubFileCount => MaxSubFileCountData;

        public override uint MaxTotalSubFileLengthKb => MaxTotalSubFileLengthKbData;

        public override uint MaxTotalFileDataLengthKb => MaxTotalFileDataLengthKbData;

        public SerializableSearchEngineContentLimits()
        {
        }

        public SerializableSearchEngineContentLimits(SearchEngineContentLimits local)
        {
            MaxFieldLengthKbData = local.MaxFieldLengthKb;
            SamplingFieldLengthKbData = local.SamplingFieldLengthKb;
            MaxSubFileCountData = local.MaxSubFileCount;
            MaxTotalSubFileLengthKbData = local.MaxTotalSubFileLengthKb;
            MaxTotalFileDataLengthKbData = local.MaxTotalFileDataLengthKb;
        }
    }
}
