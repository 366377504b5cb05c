/*
 * Holds the supplementary indexing options as a serializable data contract that the configuration
 * editor can show. Each setting is an internal auto-property with a serialized name, an editor
 * label and default, and a change-permission level, and a matching public override exposes it
 * read-only through the SupplementaryIdolOptions base type. The property initializers give a newly
 * constructed object the same values the editor lists as DefaultValue. Only
 * ObjectTypesSearchedSeparately does more than pass its value through: it turns stored identifiers
 * into a list of distinct object type IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
    /// <summary>
    /// The data properties are internal, which matches the UseNonPublicMembers setting on the
    /// class-level editor attribute.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    public sealed class SupplementaryIdolOptionsData : SupplementaryIdolOptions
    {
		/// <summary>
		/// This is the only setting limited to System-level changes; all the others allow
		/// RepoManager. The ushort type keeps the port within 0 to 65535.
		/// </summary>
		[DataMember(Name = "cfsPort", Order = 1)]
		[JsonConfEditor(Label = "CFS Port", HelpText = "Port for Connector Framework Service (CFS). CFS, hosted on the M-Files application server, extracts the text content from files for indexing.", DefaultValue = 7000)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        internal ushort CfsPortData { get; set; } = 7000;
		public override ushort CfsPort
		{
			get { return this.CfsPortData; }
		}


		[DataMember(Name = "importOriginalEncodingAnsi", Order = 1)]
		[JsonConfEditor(Label = "Encoding for Non-Unicode Files", HelpText = "The encoding to be used for text files that are not encoded in Unicode.", DefaultValue = IdolAnsiEncoding.WesternEuropean)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.RepoManager)]
		internal IdolAnsiEncoding ImportOriginalEncodingForAnsiData { get; set; } = IdolAnsiEncoding.WesternEuropean;
		public override IdolAnsiEncoding ImportOriginalEncodingForAnsi
		{
			get { return this.ImportOriginalEncodingForAnsiData; }
		}

		/// <summary>
		/// This setting is hidden in the editor and defaults to null. The getter returns it
		/// unchanged and does not weigh it against the enum value above.
		/// </summary>
		[DataMember(Name = "importOriginalEncodingAnsiOverride", Order = 1)]
		[JsonConfEditor(Label = "Other Encoding for Non-Unicode Files", HelpText = "Enter a custom string value to set the encoding for text files that are not encoded in Unicode if the list of values for the \"Encoding for Non-Unicode Files\" setting does not contain a suitable value.", DefaultValue = null, Hidden = true)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.RepoManager)]
        internal string ImportOriginalEncodingForAnsiDataOverride { get; set; }
		public override string ImportOriginalEncodingForAnsiOverride
		{
			get { return this.ImportOriginalEncodingForAnsiDataOverride; }
		}

		[DataMember(Name = "userLanguageAnalyzer", Order = 1)]
		[JsonConfEditor(Label = "Use Language Analyzer", HelpText = "The language analyzer allows objects to be identified based on individual words in compound words and inflected word forms.", DefaultValue = true)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.RepoManager)]
        internal bool UseLanguageAnalyzerData { get; set; } = true;
		public override bool UseLanguageAnalyzer
		{
			get { return this.UseLanguageAnalyzerData; }
		}

		/// <summary>
		/// The initializer gives a new object its own limits instance, so ContentLimits is not null
		/// after construction. The getter returns that data object typed as its base class.
		/// </summary>
		[DataMember(Name = "contentLimits", Order = 2)]
		[JsonConfEditor(Label = "Content Indexing Limits", HelpText = "These options can be used for improving performance by limiting the content to be indexed.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.RepoManager)]
        internal SearchEngineContentLimitsData ContentLimitsData { get; set; } = new SearchEngineContentLimitsData();
		public override SearchEngineContentLimits ContentLimits
		{
			get { return this.ContentLimitsData; }
		}

		/// <summary>
		/// The uint type rules out negative thresholds.
		/// </summary>
		[DataMember(Name = "distributedIndexPropagationThreshold", Order = 1)]
		[JsonConfEditor(Label = "Distributed Index Propagation Threshold", HelpText = "Defines the maximum number of items in the change index before its content is propagated to the main index.", DefaultValue = 1000)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.RepoManager)]
        internal uint DistributedIndexPropagationThresholdData { get; set; } = 1000;
		public override uint DistributedIndexPropagationThreshold
		{
			get { return this.DistributedIndexPropagationThresholdData; }
		}

		/// <summary>
		/// The data contract marks this member optional, while the object type attribute requires
		/// it and allows it to be empty.
		/// </summary>
		[DataMember(Name = "objectTypesSearchedSeparately", IsRequired = false, Order = 1)]
		[MFObjType(Required = true, AllowEmpty = true)]
		[JsonConfEditor(Label = "Object Types Searched Separately", HelpText = "Defines the object types for which search results are returned after the user performs a search. For object types not listed here, the search only returns the number of found objects, and the rest of the search operation is executed when the user expands the object type category in the search results. For optimal performance, list only a couple of the most common object types in the vault.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.RepoManager)]
        internal List<MFIdentifier> ObjectTypesSearchedSeparatelyData { get; set; }
		/// <summary>
		/// Each call builds a new list. A null list gives [0], but an empty non-null list gives an
		/// empty result. Unresolved entries are dropped and repeated IDs are collapsed. For
		/// example, IDs 5, unresolved, 5, 0 give [5, 0].
		/// </summary>
		public override List<int> ObjectTypesSearchedSeparately
		{
			get
			{
                if (null == this.ObjectTypesSearchedSeparatelyData)
                {
                    return new List<int>() { 0 };
                }

                List<int> objectTypeIds = new List<int>(this.ObjectTypesSearchedSeparatelyData.Count);
                foreach (var id in this.ObjectTypesSearchedSeparatelyData)
                {
                    if (false == MFIdentifier.IsNullOrUnresolved(id))
                    {
                        objectTypeIds.Add(id.ID);
                    }
                }
                return objectTypeIds.Distinct().ToList();
			}
		}

		/// <summary>
		/// Order values of 100 and above place this member and the two batch sizes after the
		/// earlier members when serialized. The editor hides this setting.
		/// </summary>
		[DataMember(Name = "useCfs", IsRequired = false, Order = 100)]
		[JsonConfEditor(Label = "Use CFS as Text Extractor", Hidden = true, DefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.RepoManager)]
		internal bool UseCfsData { get; set; } = false;

		public override bool UseCfs
		{
			get { return this.UseCfsData; }
		}

		[DataMember(Name = "metadataIndexingBatchSize", IsRequired = false, Order = 101)]
		[JsonConfEditor(Label = "Batch Size for Metadata Indexing", HelpText = "The batch size for the metadata indexing. 0 to use the default value.", DefaultValue = 0)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.RepoManager)]
		internal uint MetadataIndexingBatchSizeData { get; set; } = 0;

		/// <summary>
		/// A value of 0 is passed through as is; the help text says 0 means use the default.
		/// </summary>
		public override uint MetadataIndexingBatchSize
		{
			get { return this.MetadataIndexingBatchSizeData; }
		}

		[DataMember(Name = "filedataIndexingBatchSize", IsRequired = false, Order = 102)]
		[JsonConfEditor(Label = "Batch Size for File Data Indexing", HelpText = "The batch size for the file data indexing. 0 to use the default value.", DefaultValue = 0)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.RepoManager)]
		internal uint FiledataIndexingBatchSizeData { get; set; } = 0;

		public override uint FiledataIndexingBatchSize
		{
			get { return this.FiledataIndexingBatchSizeData; }
		}
	}
}
