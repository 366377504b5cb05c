/*
 * Uploads a byte array into a file of one vault object in fixed-size blocks. It begins a multipart
 * upload, sends each block at its byte offset, then either adds a new empty file to the object
 * version or uses the given file version, and commits the upload to that file. Each instance holds
 * the vault, the target object version and the block size it was built with.
 */
using SolviVio.Core;
using MFilesAPI;
using System;
using System.Linq;

namespace CyviRel.NewOutlook.VaultApplication.Util
{
    public class FileToVaultUploader
    {
        private MFilesAPI.Vault vault;
        /// <summary>
        /// Block size in bytes; it must be above zero, or the upload loop never advances.
        /// </summary>
        private long batchSize;
        private ObjectVersionAndProperties objVerAndProps;

        public FileToVaultUploader(MFilesAPI.Vault vault, ObjectVersionAndProperties objVerAndProps, long batchSize)
        {
            this.vault          = vault         ?? throw new ArgumentNullException(nameof(vault));
            this.objVerAndProps = objVerAndProps?? throw new ArgumentNullException(nameof(objVerAndProps));
            this.batchSize      = batchSize;
        }

        public void UploadFileToDocument(byte[] bytes,
                                          string fileName,
                                          string fileExtension,
                                          FileVer fileVer = null)      // 'fileVer' can be null.
        {
            // Length of the contents in bytes.
            var fileContentLength                        = bytes.LongLength;

            // Plausibly-unique binding between this end (VAF) and the MFServer.
            var fileUploadMultiPart                      = vault.ObjectFileOperations.UploadFileBlockBegin();

            // Bytes uploaded at any given time. Start with zero.
            long fileContentOffset                       = 0;
            while (fileContentOffset < fileContentLength)
            {
                // The last block takes whatever is left; for example, 10 bytes with a block size
                // of 4 go as blocks of 4, 4 and 2 at offsets 0, 4 and 8.
                var fileContentCurrentChunkSize          = (int) Math.Min(batchSize, fileContentLength - fileContentOffset);
                var fileContentCurrentChunkBytes         = new byte[fileContentCurrentChunkSize];
                Array.Copy(bytes,
                            sourceIndex:     fileContentOffset,
                            destinationArray:fileContentCurrentChunkBytes,
                            destinationIndex:0,
                            length:          fileContentCurrentChunkSize);

                vault.ObjectFileOperations.UploadFileBlock(fileUploadMultiPart,
                                                           fileContentCurrentChunkSize,
                                                           fileContentOffset,
                                                           fileContentCurrentChunkBytes);

                fileContentOffset += fileContentCurrentChunkSize;
            }

            // After the loop the offset equals the total length, and it is passed to the commit as
            // the file size; empty input sends no blocks and commits 0.
            if (fileVer == null)
            {
                // Creation of a file on an object.
                fileVer = vault.ObjectFileOperations.AddEmptyFile(objVerAndProps.ObjVer,
                                                                  fileName,
                                                                  fileExtension).FileVer;
            }

            // Create the contents of the object based on the uploaded file.
            vault.ObjectFileOperations.UploadFileCommitEx(fileUploadMultiPart,
                                                          objVerAndProps.ObjVer.ObjID,
                                                          fileVer,
                                                          fileContentOffset);
        }
    }
}
