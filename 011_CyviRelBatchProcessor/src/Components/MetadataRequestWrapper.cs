namespace CyviRel.BatchProcessor.Components
{
    using System;
    using System.Security.Cryptography;
    using CyviRel.BatchProcessor.Components.State;
    using CyviRel.BatchProcessor.Configuration.Interfaces;
    using CyviRel.BatchProcessor.Helpers.Directives;
    using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;
    using SolviVio.Configuration;

    /// <summary>
    /// This class wraps external metadata requests for metadata card components.
    /// </summary>
    [Serializable]
    public class MetadataRequestWrapper : Extensibility.IntelligenceServices.MetadataRequest
    {
        /// <summary>
        /// Creates a new instance of the <see cref="MetadataRequestWrapper"/> class with the specified values.
        /// </summary>
        public MetadataRequestWrapper(MFilesAPI.PropertyValues existingMetadata, Extensibility.IntelligenceServices.FileContentSourceCollection fileContents, int objectType, MFilesAPI.ObjVer targetObject, string customData)
            : base(existingMetadata, fileContents, objectType, targetObject, customData)
        {
        }
    }
}
