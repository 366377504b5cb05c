/*
 * Wraps one file of one object version so its metadata and extracted text can be read through
 * IObjectFileAccessor. The constructor only stores the references it is given. ObjectType, Class
 * and Properties read through the stored ObjectVersionAndProperties on each access, and
 * GetFileContent asks the server for the file's text, recording a failure in
 * ErrorInReadingFileContent before rethrowing.
 */
using System;
using MFilesAPI;
using System.Xml.Serialization;

namespace CyviRel.BatchProcessor.Components
{
    [Serializable]
    public class VaultObjectFileAccessor : IObjectFileAccessor
    {
        CyviRel.Extensibility.Applications.IApplicationContext appContext;
        MFilesAPI.Vault vault;
        MFilesAPI.ObjectFile objectFile;
        MFilesAPI.ObjectVersionAndProperties objectVersionAndProperties;
        bool unpackContainers;

        public int ObjectType { get { return objectVersionAndProperties.ObjVer.ObjID.Type; } }

        public int Class { get { return objectVersionAndProperties.VersionData.Class; } }

        public MFilesAPI.PropertyValues Properties { get { return objectVersionAndProperties.Properties; } }

        /// <summary>
        /// Joins title and extension with a dot: title "Invoice 12" and extension "pdf" give
        /// "Invoice 12.pdf", and an empty extension still leaves a trailing dot.
        /// </summary>
        public string Filename { get { return this.objectFile.Title + "." + this.Extension; } }

        public string Extension { get { return this.objectFile.Extension; } }

        public Boolean ErrorInReadingFileContent { get; private set; }

        public VaultObjectFileAccessor(CyviRel.Extensibility.Applications.IApplicationContext appContext, MFilesAPI.Vault vault, MFilesAPI.ObjectVersionAndProperties objectVersionAndProperties, MFilesAPI.ObjectFile objectFile, bool unpackContainerObjects)
        {
            this.appContext = appContext;
            this.vault = vault;
            this.objectVersionAndProperties = objectVersionAndProperties;
            this.objectFile = objectFile;
            this.unpackContainers = unpackContainerObjects;
        }

        public string GetFileContent()
        {
            try
            {
                var objId = this.objectVersionAndProperties.ObjVer.ObjID;
                FileVer fileVer = this.objectFile.FileVer;
                MFTextContentExtractionFlags textExtractionFlag = MFTextContentExtractionFlags.MFTextContentExtractionFlagNone;

                // When unpackContainers is set, text is also taken from inside container files;
                // otherwise no extraction flag is passed.
                if (this.unpackContainers)
                {
                    textExtractionFlag = MFTextContentExtractionFlags.MFTextContentExtractionFlagGetTextFromContainer;
                }

                return this.appContext.PermanentVault.ObjectFileOperations.GetTextContentForFileEx(objId, fileVer, textExtractionFlag);

            }
            catch (System.Exception)
            {
                // The flag is set before the bare throw, which rethrows with the original stack
                // trace. It is never cleared, so one failure marks this accessor for good.
                this.ErrorInReadingFileContent = true;
                throw;
            }
        }
    }
}
