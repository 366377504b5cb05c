using MFilesAPI;

namespace SolviVio.Common
{
    /// <summary>
    /// Helper methods for dealing with M-Files objects' files.
    /// </summary>
    public static class MFFileHelper
    {
        /// <summary>
        /// Converts from M-Files-specific <see cref="ObjectFiles"/> interface
        /// to a more standard <see cref="SourceObjectFiles"/> that you can insert
        /// into <see cref="NewObjectVersionAndPropertiesInfo"/> structures.
        /// </summary>
        /// <param name="vault">The vault to which the object files relate.</param>
        /// <param name="objVerEx">An M-Files object including its files.</param>
        /// <remarks>
        /// You should call <see cref="DeleteSourceFiles"/> for the resulting object once you are finished with it.
        /// </remarks>
        public static SourceObjectFiles ObjectFilesToSourceFiles(Vault vault, ObjVerEx objVerEx)
        {
            // Delegates to the ObjectVersion overload through Info, so the files listed are those
            // the version info carries; a null objVerEx fails here before any download starts.
            return ObjectFilesToSourceFiles(vault, objVerEx.Info);
        }

        /// <summary>
        /// Converts from M-Files-specific <see cref="ObjectFiles"/> interface
        /// to a more standard <see cref="SourceObjectFiles"/> that you can insert
        /// into <see cref="NewObjectVersionAndPropertiesInfo"/> structures.
        /// </summary>
        /// <param name="vault">The vault to which the object files relate.</param>
        /// <param name="objectVersion">An M-Files object including its files.</param>
        /// <remarks>
        /// You should call <see cref="DeleteSourceFiles"/> for the resulting object once you are finished with it.
        /// </remarks>
        public static SourceObjectFiles ObjectFilesToSourceFiles(Vault vault, ObjectVersion objectVersion)
        {
            // Only the file list is used; the vault argument is what performs the downloads, so it
            // must be the vault this version was read from.
            return ObjectFilesToSourceFiles(vault, objectVersion.Files);
        }

        /// <summary>
        /// Converts from M-Files-specific <see cref="ObjectFiles"/> interface
        /// to a more standard <see cref="SourceObjectFiles"/> that you can insert
        /// into <see cref="NewObjectVersionAndPropertiesInfo"/> structures.
        /// </summary>
        /// <param name="vault">The vault to which the object files relate.</param>
        /// <param name="files">Reference to M-Files object file data.</param>
        /// <remarks>
        /// You should call <see cref="DeleteSourceFiles"/> for the resulting object once you are finished with it.
        /// </remarks>
        public static SourceObjectFiles ObjectFilesToSourceFiles(Vault vault, ObjectFiles files)
        {
            // Temporary container to retain the disposable references before converting
            // the outputs to a more usable format.
            System.Collections.Generic.List<System.Tuple<AutoTempFile, string, string>> temporaryFiles
                = new System.Collections.Generic.List<System.Tuple<AutoTempFile, string, string>>();

            // Download files.
            foreach (ObjectFile f in files)
            {
                // The temp file is created before the download so the download has a path to write
                // to; its extension and title are kept beside it because the download path alone
                // carries neither.
                var t = new System.Tuple<AutoTempFile, string, string>(
                        AutoTempFile.Create(""), f.Extension, f.Title
                    );

                // Download the file.
                try
                {
                    // If both this download and the fallback fail, the exception leaves the method
                    // and any temp files already created stay in their AutoTempFile wrappers and
                    // are never detached.
                    vault.ObjectFileOperations.DownloadFile(f.ID, f.Version, t.Item1.Path);
                }
                catch (System.Exception)
                {
                    // Try with one fewer version.
                    vault.ObjectFileOperations.DownloadFile(f.ID, f.Version - 1, t.Item1.Path);
                }

                // Queue the file for later conversion.
                temporaryFiles.Add(t);
            }

            // Convert the files.
            SourceObjectFiles sourceObjectFiles = new SourceObjectFilesClass();
            // Detach is only called once every file has downloaded, so a failure part way through
            // never leaves paths handed out to a collection the caller never receives. After
            // Detach the caller owns each file and must remove it with DeleteSourceFiles.
            foreach (System.Tuple<AutoTempFile, string, string> t in temporaryFiles)
            {
                // Create the file.
                SourceObjectFile sourceObjectFile = new SourceObjectFileClass()
                {
                    SourceFilePath = t.Item1.Detach(), 
                    Extension = t.Item2,
                    Title = t.Item3 
                };

                // Add it to the collection.
                sourceObjectFiles.Add(-1, sourceObjectFile);
            }

            // Return to caller
            return sourceObjectFiles;
        }

        /// <summary>
        /// Deletes source object files that were created using <see cref="ObjectFilesToSourceFiles"/>.
        /// </summary>
        /// <param name="sourceFiles">The file collection.</param>
        public static void DeleteSourceFiles(SourceObjectFiles sourceFiles)
        {
            // Delete the files.
            foreach (SourceObjectFile f in sourceFiles)
            {
                // Delete.
                if (System.IO.File.Exists(f.SourceFilePath))
                    System.IO.File.Delete(f.SourceFilePath);
            }
        }
    }

}
