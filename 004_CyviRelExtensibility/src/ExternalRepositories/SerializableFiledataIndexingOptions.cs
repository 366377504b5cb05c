/*
 * Serializable form of FiledataIndexingOptions: the enabled flag, nested folder crawler options
 * and change-notification flag are held in settable DataMember properties named after the base
 * members, and the read-only overrides return them. The copy constructor copies any
 * FiledataIndexingOptions into this form.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class SerializableFiledataIndexingOptions : FiledataIndexingOptions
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

        public SerializableFiledataIndexingOptions()
        {
        }

        public SerializableFiledataIndexingOptions(FiledataIndexingOptions local)
        {
            EnabledData = local.Enabled;
            // Nested crawler options are copied into a new SerializableFolderCrawlerOptions so the
            // field can be serialized; null is kept as null and, with EmitDefaultValue false, is
            // not written.
            FolderCrawlerOptionsData = local.FolderCrawlerOptions == null ? null : new SerializableFolderCrawlerOptions(local.FolderCrawlerOptions);
            NotifyServerAboutChangesDuringIndexingData = local.NotifyServerAboutChangesDuringIndexing;
        }
    }
}
