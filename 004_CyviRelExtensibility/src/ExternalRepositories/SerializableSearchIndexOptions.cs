/*
 * A DataContract-serializable form of SearchIndexOptions. Each abstract or virtual option is
 * stored in a settable Data property, which the serializer writes under the base option's name.
 * Each override just returns its stored value. The copy constructor takes a snapshot of any
 * SearchIndexOptions in this form. Nested option objects become their serializable counterparts.
 * Once deserialized, the base helpers such as HasEnabledIndex read through these overrides.
 */
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Serializable version of SearchIndexOptions.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	[System.Serializable]
	public class SerializableSearchIndexOptions : SearchIndexOptions
	{
		/// <summary>
		/// Name keeps each member under the base option's name. EmitDefaultValue = false leaves out
		/// null, false and zero values, which read back as those same defaults.
		/// </summary>
		[DataMember(Name = "SearchEngineOptions", EmitDefaultValue = false)]
		public SerializableSearchEngineOptions SearchEngineOptionsData { get; set; }

		[DataMember(Name = "MetadataIndexingOptions", EmitDefaultValue = false)]
		public SerializableMetadataIndexingOptions MetadataIndexingOptionsData { get; set; }

		[DataMember(Name = "FiledataIndexingOptions", EmitDefaultValue = false)]
		public SerializableFiledataIndexingOptions FiledataIndexingOptionsData { get; set; }

		[DataMember(Name = "CombinedIndexingOptions", EmitDefaultValue = false)]
		public SerializableCombinedIndexingOptions CombinedIndexingOptionsData { get; set; }

		/// <summary>
		/// A false flag is never written out. Because EmitDefaultValue is off, false and a missing
		/// member cannot be told apart in the serialized data.
		/// </summary>
		[DataMember(Name = "ReactToChangesInObjects", EmitDefaultValue = false)]
		public bool ReactToChangesInObjectsData { get; set; }

		[DataMember(Name = "EnforceVersionVisibilityToUserInSearches", EmitDefaultValue = false)]
		public bool EnforceVersionVisibilityToUserInSearchesData { get; set; }

		[DataMember(Name = "ErrorLimitInOneBatch", EmitDefaultValue = false)]
		public int ErrorLimitInOneBatchData { get; set; }

		[DataMember(Name = "IndexAccessControlLists", EmitDefaultValue = false)]
		public bool IndexAccessControlListsData { get; set; }

		[DataMember(Name = "ErrorReportingLevel", EmitDefaultValue = false)]
		public ErrorReportingLevel ErrorReportingLevelData { get; set; }

		[DataMember(Name = "IndexJobBatchSize", EmitDefaultValue = false)]
		public uint IndexJobBatchSizeData { get; set; }

		/// <summary>
		/// These overrides replace the base defaults such as DefaultSearchEngineOptions and
		/// DefaultCombinedIndexingOptions. After the parameterless constructor, every option reads
		/// as null, false or zero until it is set.
		/// </summary>
		public override SearchEngineOptions SearchEngineOptions => SearchEngineOptionsData;

		public override MetadataIndexingOptions MetadataIndexingOptions => MetadataIndexingOptionsData;

		public override FiledataIndexingOptions FiledataIndexingOptions => FiledataIndexingOptionsData;

		public override CombinedIndexingOptions CombinedIndexingOptions => CombinedIndexingOptionsData;

		public override bool ReactToChangesInObjects => ReactToChangesInObjectsData;

		public override bool EnforceVersionVisibilityToUserInSearches => EnforceVersionVisibilityToUserInSearchesData;

		public override int ErrorLimitInOneBatch => ErrorLimitInOneBatchData;

		public override bool IndexAccessControlLists => IndexAccessControlListsData;

		public override ErrorReportingLevel ErrorReportingLevel => ErrorReportingLevelData;

		public override uint IndexJobBatchSize => IndexJobBatchSizeData;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public SerializableSearchIndexOptions()
		{
		}

		/// <summary>
		/// Serializable copy constructor.
		/// </summary>
		public SerializableSearchIndexOptions(SearchIndexOptions local)
		{
			// Nested options are wrapped in their serializable types. A null source option stays
			// null and is not replaced by a default object.
			SearchEngineOptionsData = local.SearchEngineOptions == null ? null : new SerializableSearchEngineOptions(local.SearchEngineOptions);
			MetadataIndexingOptionsData = local.MetadataIndexingOptions == null ? null : new SerializableMetadataIndexingOptions(local.MetadataIndexingOptions);
			FiledataIndexingOptionsData = local.FiledataIndexingOptions == null ? null : new SerializableFiledataIndexingOptions(local.FiledataIndexingOptions);
			CombinedIndexingOptionsData = local.CombinedIndexingOptions == null ? null : new SerializableCombinedIndexingOptions(local.CombinedIndexingOptions);
			// Plain values are copied as they are. The local argument must not be null, because
			// its members are read directly.
			ReactToChangesInObjectsData = local.ReactToChangesInObjects;
			EnforceVersionVisibilityToUserInSearchesData = local.EnforceVersionVisibilityToUserInSearches;
			ErrorLimitInOneBatchData = local.ErrorLimitInOneBatch;
			IndexAccessControlListsData = local.IndexAccessControlLists;
			ErrorReportingLevelData = local.ErrorReportingLevel;
			// Copied unchanged, so a zero batch size (use the connector's default) survives a
			// round trip even though it is left out of the serialized form.
			IndexJobBatchSizeData = local.IndexJobBatchSize;
		}
	}
}
