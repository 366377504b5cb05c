/*
 * Serializable form of IndexingOptions with an enabled flag and nested folder crawler options,
 * each stored in a DataMember property named after the base member and returned by a read-only
 * override; the copy constructor converts any IndexingOptions.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class SerializableIndexingOptions : IndexingOptions
    {
        [DataMember(Name = nameof(Enabled), EmitDefaultValue = false)]
        public bool EnabledData { get; set; }

        [DataMember(Name = nameof(FolderCrawlerOptions), EmitDefaultValue = false)]
        public SerializableFolderCrawlerOptions FolderCrawlerOptionsData { get; set; }

        public override bool Enabled => EnabledData;

        public override FolderCrawlerOptions FolderCrawlerOptions => FolderCrawlerOptionsData;

        public SerializableIndexingOptions()
        {
        }

        public SerializableIndexingOptions(IndexingOptions local)
        {
            EnabledData = local.Enabled;
            // Null crawler options stay null; any other value becomes a new serializable copy.
            FolderCrawlerOptionsData = local.FolderCrawlerOptions == null ? null : new SerializableFolderCrawlerOptions(local.FolderCrawlerOptions);
        }
    }
}
