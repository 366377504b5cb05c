/*
 * A DataContract-serializable form of SupplementaryIdolOptions. Each option is kept in a settable
 * Data property, which is serialized under the base option's name, and each override returns that
 * stored value. The copy constructor snapshots any SupplementaryIdolOptions into this form. It
 * wraps the content limits in their serializable type and copies the object type list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Serializable version of SupplementaryIdolOptions.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	[System.Serializable]
	public class SerializableSupplementaryIdolOptions : SupplementaryIdolOptions
	{
		/// <summary>
		/// With EmitDefaultValue = false, a zero port is not written out. It reads back as zero.
		/// </summary>
		[DataMember(Name = "CfsPort", EmitDefaultValue = false)]
		public UInt16 CfsPortData { get; set; }

		[DataMember(Name = "ImportOriginalEncodingForAnsi", EmitDefaultValue = false)]
		public IdolAnsiEncoding ImportOriginalEncodingForAnsiData { get; set; }

		[DataMember(Name = "ImportOriginalEncodingForAnsiOverride", EmitDefaultValue = false)]
		public string ImportOriginalEncodingForAnsiOverrideData { get; set; }

		[DataMember(Name = "UseLanguageAnalyzer", EmitDefaultValue = false)]
		public bool UseLanguageAnalyzerData { get; set; }

		/// <summary>
		/// Typed as the serializable limits class so the DataContract serializer can write the
		/// nested object. Null means the server's default limits.
		/// </summary>
		[DataMember(Name = "ContentLimits", EmitDefaultValue = false)]
		public SerializableSearchEngineContentLimits ContentLimitsData { get; set; }

		[DataMember(Name = "DistributedIndexPropagationThreshold", EmitDefaultValue = false)]
		public uint DistributedIndexPropagationThresholdData { get; set; }

		/// <summary>
		/// A null list is omitted from the output and deserializes as null, not as an empty list.
		/// </summary>
		[DataMember(Name = "ObjectTypesSearchedSeparately", EmitDefaultValue = false)]
		public List<int> ObjectTypesSearchedSeparatelyData { get; set; }

		[DataMember(Name = "UseCfs", EmitDefaultValue = false)]
		public bool UseCfsData { get; set; }

		[DataMember(Name = "MetadataIndexingBatchSize", EmitDefaultValue = false)]
		public uint MetadataIndexingBatchSizeData { get; set; }

		[DataMember(Name = "FiledataIndexingBatchSize", EmitDefaultValue = false)]
		public uint FiledataIndexingBatchSizeData { get; set; }

		/// <summary>
		/// Each override returns its stored value, so a deserialized instance answers like the
		/// object it was copied from.
		/// </summary>
		public override UInt16 CfsPort => CfsPortData;

		public override IdolAnsiEncoding ImportOriginalEncodingForAnsi => ImportOriginalEncodingForAnsiData;

		public override string ImportOriginalEncodingForAnsiOverride => ImportOriginalEncodingForAnsiOverrideData;

		public override bool UseLanguageAnalyzer => UseLanguageAnalyzerData;

		public override SearchEngineContentLimits ContentLimits => ContentLimitsData;

		public override uint DistributedIndexPropagationThreshold => DistributedIndexPropagationThresholdData;

		public override List<int> ObjectTypesSearchedSeparately => ObjectTypesSearchedSeparatelyData;

		/// <summary>
		/// The base class defaults UseCfs to true, but this override returns the stored value. An
		/// instance made with the parameterless constructor, or read from data without this member,
		/// reports false.
		/// </summary>
		public override bool UseCfs => UseCfsData;

		public override uint MetadataIndexingBatchSize => MetadataIndexingBatchSizeData;

		public override uint FiledataIndexingBatchSize => FiledataIndexingBatchSizeData;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public SerializableSupplementaryIdolOptions()
		{
		}

		/// <summary>
		/// Serializable copy constructor.
		/// </summary>
		public SerializableSupplementaryIdolOptions(SupplementaryIdolOptions local)
		{
			// The local argument must not be null, since every member is read from it directly.
			// Value-type settings are copied unchanged.
			CfsPortData = local.CfsPort;
			ImportOriginalEncodingForAnsiData = local.ImportOriginalEncodingForAnsi;
			ImportOriginalEncodingForAnsiOverrideData = local.ImportOriginalEncodingForAnsiOverride;
			UseLanguageAnalyzerData = local.UseLanguageAnalyzer;
			// A null ContentLimits stays null, so the copy keeps asking for the server's default
			// limits.
			ContentLimitsData = local.ContentLimits == null ? null : new SerializableSearchEngineContentLimits(local.ContentLimits);
			DistributedIndexPropagationThresholdData = local.DistributedIndexPropagationThreshold;
			// The list is copied so later changes to the source list do not reach this copy. A null
			// source list stays null.
			ObjectTypesSearchedSeparatelyData = local.ObjectTypesSearchedSeparately == null ? null : new List<int>(local.ObjectTypesSearchedSeparately);
			// UseCfs is copied explicitly. Otherwise the copy would report false, even when the
			// source kept the base default of true.
			UseCfsData = local.UseCfs;
			MetadataIndexingBatchSizeData = local.MetadataIndexingBatchSize;
			FiledataIndexingBatchSizeData = local.FiledataIndexingBatchSize;
		}
	}
}
