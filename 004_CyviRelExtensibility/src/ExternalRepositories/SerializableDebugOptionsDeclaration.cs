/*
 * Holds debug options in a form that data-contract serialization can write and read, while still
 * usable wherever a DebugOptionsDeclaration is expected. Each overridden getter returns a public
 * settable backing property, and only those backing properties carry DataMember attributes, named
 * with nameof of the base property so the serialized names match the base members. The copy
 * constructor turns any DebugOptionsDeclaration into this form, wrapping the nested responsiveness
 * and logging options in their own serializable copies.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class SerializableDebugOptionsDeclaration : DebugOptionsDeclaration
    {
        /// <summary>
        /// EmitDefaultValue = false on every member means false flags and null nested options are
        /// left out of the output; reading a document that lacks them leaves the same default, so a
        /// round trip keeps the value.
        /// </summary>
        [DataMember(Name = nameof(TrackFiles), EmitDefaultValue = false)]
        public bool TrackFilesData { get; set; }

        [DataMember(Name = nameof(FastFolderCrawlerRefresh), EmitDefaultValue = false)]
        public bool FastFolderCrawlerRefreshData { get; set; }

        [DataMember(Name = nameof(ShowErrorsInsteadOfIncompleteMetadata), EmitDefaultValue = false)]
        public bool ShowErrorsInsteadOfIncompleteMetadataData { get; set; }

        [DataMember(Name = nameof(ReportMissingPermissionsWhenRetrievingFolderContents), EmitDefaultValue = false)]
        public bool ReportMissingPermissionsWhenRetrievingFolderContentsData { get; set; }

        [DataMember(Name = nameof(TreatAllErrorsAsGeneric), EmitDefaultValue = false)]
        public bool TreatAllErrorsAsGenericData { get; set; }

        [DataMember(Name = nameof(ResponsivenessCheck), EmitDefaultValue = false)]
        public SerializableResponsivenessCheckOptions ResponsivenessCheckData { get; set; }

        [DataMember(Name = nameof(LoggingOptions), EmitDefaultValue = false)]
        public SerializableLoggingOptions LoggingOptionsData { get; set; }

        public override bool TrackFiles => TrackFilesData;

        public override bool FastFolderCrawlerRefresh => FastFolderCrawlerRefreshData;

        public override bool ShowErrorsInsteadOfIncompleteMetadata => ShowErrorsInsteadOfIncompleteMetadataData;

        public override bool ReportMissingPermissionsWhenRetrievingFolderContents => ReportMissingPermissionsWhenRetrievingFolderContentsData;

        public override bool TreatAllErrorsAsGeneric => TreatAllErrorsAsGenericData;

        public override ResponsivenessCheckOptions ResponsivenessCheck => ResponsivenessCheckData;

        public override LoggingOptions LoggingOptions => LoggingOptionsData;

        /// <summary>
        /// Starts both nested option objects non-null, so an instance built through this
        /// constructor returns empty nested options rather than null.
        /// </summary>
        public SerializableDebugOptionsDeclaration()
        {
            LoggingOptionsData = new SerializableLoggingOptions();
            ResponsivenessCheckData = new SerializableResponsivenessCheckOptions();
        }

        /// <summary>
        /// Copies every value from local; local must not be null, since the first member read would
        /// throw NullReferenceException.
        /// </summary>
        public SerializableDebugOptionsDeclaration(DebugOptionsDeclaration local)
        {
            TrackFilesData = local.TrackFiles;
            FastFolderCrawlerRefreshData = local.FastFolderCrawlerRefresh;
            ShowErrorsInsteadOfIncompleteMetadataData = local.ShowErrorsInsteadOfIncompleteMetadata;
            ReportMissingPermissionsWhenRetrievingFolderContentsData = local.ReportMissingPermissionsWhenRetrievingFolderContents;
            TreatAllErrorsAsGenericData = local.TreatAllErrorsAsGeneric;
            // A null nested object stays null instead of being wrapped; otherwise the nested
            // type's copy constructor copies it field by field.
            ResponsivenessCheckData = local.ResponsivenessCheck == null ? null : new SerializableResponsivenessCheckOptions(local.ResponsivenessCheck);
            LoggingOptionsData = local.LoggingOptions == null ? null : new SerializableLoggingOptions(local.LoggingOptions);
        }
    }
}
