using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.Extensibility.Applications;
using MFilesAPI;
using System;
using System.Threading.Tasks;

namespace CyviRel.BatchProcessor.Helpers
{
    /// <summary>
    /// Wraps one file of one object version and reads its text once, then caches it. Later reads
    /// return the cached text and skip the vault.
    /// </summary>
    [Serializable]
    public class VaultObjectFileAccessor : IObjectFileAccessor
    {
        // The reference to object file.
        private readonly ObjectFile objectFile = null;
        
        // The reference to object version and properties.
        private readonly ObjectVersionAndProperties objectVersionAndProperties = null;

        // True if containers should be unpacked.
        private readonly bool unpackContainers = false;

        #region Object Properties

        // The object type of the source object version.
        public int ObjectType
        {
            get
            {
                // Throws if the object version was not supplied to the constructor. The same holds
                // for the other getters below.
                return 
                    this.objectVersionAndProperties.ObjVer.
                        ObjID.
                        Type;
            }
        }

        // The class of the source object version.
        public int Class { get { return this.objectVersionAndProperties.VersionData.Class; } }

        // The properties of the source object.
        public PropertyValues Properties { get { return this.objectVersionAndProperties.Properties; } }

        // The filename of the object file, including extension.
        public string Filename { get { return this.objectFile.Title + "." + this.Extension; } }

        // The extension of the object file.
        public string Extension { get { return this.objectFile.Extension; } }

        // True if there was an error reading the file content.
        public bool ErrorInReadingFileContent { get; private set; } = false;

        // True if the file contains no text content.
        public bool FileContentIsEmpty { get; private set; } = false;

        // The cached text content of the object file.
        protected string fileContent = null;

        // Error message from file fetch if failed.
        public string ErrorMessage { get; private set; } = null;

        /// <summary>
        /// Gets the ID of the file (i.e. [Type: 0, ID: 100]).
        /// </summary>
        /// <returns>The ID of the file.</returns>
        public string Id
        {
            get
            {
                var objid = this.objectVersionAndProperties.ObjVer.ObjID;
                // Unmanaged objects from an external repository carry no usable vault ID. They are
                // identified by repository name and external ID instead.
                if (objid.IsManaged() == true)
                    return $"[Type: {objid.Type}, ID: {objid.ID}]";
                return $"[External Repo Name: {objid.ExternalRepositoryName}, External Repo ID: {objid.ExternalRepositoryObjectID}]";
            }
        }
        #endregion

        /// <summary>
        /// Initializes the accessor.
        /// </summary>
        /// <param name="appContext">Application context.</param>
        /// <param name="objectVersionAndProperties">The object's version and properties.</param>
        /// <param name="objectFile">The object file reference.</param>
        /// <param name="unpackContainerObjects">When file is container objects contents are extracted.</param>
        /// <param name="fileContent">(Optional) The file content.</param>
        public VaultObjectFileAccessor(IApplicationContext appContext, ObjectVersionAndProperties objectVersionAndProperties, ObjectFile objectFile, bool unpackContainerObjects, string fileContent = null)
        {
            // Store the object details.
            this.objectVersionAndProperties = objectVersionAndProperties;

            // Store the file information.
            this.objectFile = objectFile;

            // Seting value, is container extraction required to unpack.
            this.unpackContainers = unpackContainerObjects;

            // Do we have cache of the file contents.
            if (fileContent != null)
                this.fileContent = fileContent;
        }

        /// <summary>
        /// Gets file content from the server, returns an empty string on error.
        /// </summary>
        /// <param name="vault">Vault.</param>
        /// <param name="processEmptyFiles">if set to <c>false</c>, empty files are flagged as empty.</param>
        /// <returns>Extracted text.</returns>
        public async Task<string> GetFileContentAsync(Vault vault, bool processEmptyFiles)
        {
            // Do we have cached contents? If yes, we just use it.
            if (null != this.fileContent)
                return this.fileContent;

            // Get the content
            try
            {
                // Build the wanted param.
                var objId = this.objectVersionAndProperties.ObjVer.ObjID;
                // The extraction targets this exact file version, so the text matches the object
                // version given to the constructor.
                var fileVer = this.objectFile.FileVer;
                var options = MFTextContentExtractionFlags.MFTextContentExtractionFlagNone;

                // Unpack?
                if (this.unpackContainers == true)
                    options = MFTextContentExtractionFlags.MFTextContentExtractionFlagUnpackContainers;

                // Run async. Need to return non-async library to Task.
                var text = await Task.Run<string>(() => vault.ObjectFileOperations.
                    GetTextContentForFileEx(objId, fileVer, options));

                // Should we inform that the source file is zero length?
                if (string.IsNullOrEmpty(text?.Trim()) == true && processEmptyFiles == false)
                    this.FileContentIsEmpty = true;

                // Cache (even if empty)
                this.fileContent = text ?? "";

                // Return it.
                return this.fileContent;
            }
            catch (Exception ex)
            {
                // The failure is not cached because fileContent stays null, so the next call tries
                // the server again. Callers should check this flag, since an empty string is also
                // returned for genuinely empty files.
                this.ErrorInReadingFileContent = true;
                this.ErrorMessage = ex.Message;
                return "";
            }
        }
    }
}
