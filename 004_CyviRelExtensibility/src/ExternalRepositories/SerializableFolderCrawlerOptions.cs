/*
 * Serializable form of FolderCrawlerOptions holding two periods in hours and one flag, each
 * exposed to the base type through an override that reads its DataMember backing property; the
 * copy constructor fills them from any FolderCrawlerOptions.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class SerializableFolderCrawlerOptions : FolderCrawlerOptions
    {
        /// <summary>
        /// A period of 0 equals the int default, so EmitDefaultValue false omits it from output and
        /// reading it back yields 0 again; negative values are stored and written unchanged.
        /// </summary>
        [DataMember(Name = nameof(RefreshPeriodInHours), EmitDefaultValue = false)]
        public int RefreshPeriodInHoursData { get; set; }

        [DataMember(Name = nameof(NewObjectCheckPeriodInHours), EmitDefaultValue = false)]
        public int NewObjectCheckPeriodInHoursData { get; set; }

        [DataMember(Name = nameof(IndexObjectDataAssociatedWithFolders), EmitDefaultValue = false)]
        public bool IndexObjectDataAssociatedWithFoldersData { get; set; }

        public override int RefreshPeriodInHours => RefreshPeriodInHoursData;

        public override int NewObjectCheckPeriodInHours => NewObjectCheckPeriodInHoursData;

        public override bool IndexObjectDataAssociatedWithFolders => IndexObjectDataAssociatedWithFoldersData;

        public SerializableFolderCrawlerOptions()
        {
        }

        public SerializableFolderCrawlerOptions(FolderCrawlerOptions local)
        {
            RefreshPeriodInHoursData = local.RefreshPeriodInHours;
            NewObjectCheckPeriodInHoursData = local.NewObjectCheckPeriodInHours;
            IndexObjectDataAssociatedWithFoldersData = local.IndexObjectDataAssociatedWithFolders;
        }
    }
}
