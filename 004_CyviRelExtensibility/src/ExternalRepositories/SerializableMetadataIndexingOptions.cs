/*
 * Serializable form of MetadataIndexingOptions: the enabled flag, nested folder crawler options
 * and change-notification flag are held in settable DataMember properties named after the base
 * members, and the read-only overrides return them. The copy constructor copies any
 * MetadataIndexingOptions into this form.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class SerializableMetadataIndexingOptions : MetadataIndexingOptions
    {
        [DataMember(Name = nameof(Enabled), EmitDefaultValue = false)]
        public bool EnabledData { get; set; }

        [DataMember(Name = nameof(FolderCrawlerOptions), EmitDefaultValue = false)]
        public SerializableFolderCrawlerOptions FolderCrawlerOptionsData { get; set; }

        [DataMember(Name = nameof(NotifyServerAboutChangesDuringIndexing), EmitDefaultValue = false)]
        public bool NotifyServerAboutChangesDuringIndexingData { get; set; }

        public override bool Enabled => EnabledData;

        public override FolderCrawlerOptions FolderCrawlerOptions => FolderCrawlerOptionsData;

        public override bool NotifyServerAboutChangesDuringIndexing => NotifyServerAboutChangesDuringIndexingData;

        public SerializableMetadataIndexingOptions()
        {
        }

        public SerializableMetadataIndexingOptions(MetadataIndexingOptions local)
        {
            EnabledData = local.Enabled;
            // Crawler options are wrapped in a new SerializableFolderCrawlerOptions so the
            // member's declared type is serializable; null stays null and is omitted.
            FolderCrawlerOptionsData = local.FolderCrawlerOptions == null ? null : new SerializableFolderCrawlerOptions(local.FolderCrawlerOptions);
            NotifyServerAboutChangesDuringIndexingData = local.NotifyServerAboutChangesDuringIndexing;
        }
    }
}
