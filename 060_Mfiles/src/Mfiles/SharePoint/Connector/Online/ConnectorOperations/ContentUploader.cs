/*
 * Uploads file content into a SharePoint folder through the client object model, either in one
 * request or as a chunked upload session. UploadSmallFile hands the whole stream to a single
 * file-add request. UploadBigFile reads the stream in fixed-size blocks and drives a start,
 * continue and finish sequence tied to one upload id, carrying the offset the server reports after
 * each step into the next. Both methods only queue work on the SharePoint objects until
 * client.ExecuteQuery sends it, and both dispose the content stream before returning.
 */
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.Adaptors.Other;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using System;
using System.IO;
using CyviRel.Logging;
using Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    public class ContentUploader : IContentUploader
    {
        public void UploadBigFile(ConnectorIdentity objectId, IStreamWrapper content, IFolderAdaptor parentFolderAdaptor, long fileSize, IConnectorFile connectorFile, IClientAdaptor client)
        {
            // The folder adaptor is expected to be the online implementation; the new file is
            // added to the SharePoint folder it wraps.
            var parentSPFolder = ( parentFolderAdaptor as OnlineFolderAdaptor ).Folder;
            using(var stream = content.Stream)
            {
                // This one id ties the StartUpload, ContinueUpload and FinishUpload calls to the
                // same upload session.
                var uploadId = Guid.NewGuid();
                // The target name is the last path segment of the item's SharePoint URL, so the
                // file is created directly in the parent folder under that name.
                var fileName = Path.GetFileName(objectId.SharePointUrl.Value);

                // Buffer size for large files (in this case, 3 megabytes)
                int bytesRead;
                var blockSizeBytes = 3 * 1024 * 1024;

                // Use buffer to read the source file.
                using(var binaryReader = new BinaryReader(stream))
                {
                    var buffer = new byte[blockSizeBytes];
                    // Start upload and identify a position where next upload should continue
                    byte[] lastBuffer = null;
                    long position = 0;
                    long totalBytesRead = 0;

                    bool first = true;
                    bool last = false;
                    MfLog.Debug("Uploading a large file...");
                    // Example: a 7 MB stream (fileSize 7340032) is read as 3 MB, 3 MB and 1 MB
                    // blocks with running totals 3145728, 6291456 and 7340032, so the first block
                    // starts the session, the second continues it at offset 3145728, and the third
                    // finishes it at offset 6291456.
                    while ((bytesRead = binaryReader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The final block is recognised only when the running total equals
                        // fileSize exactly, so fileSize must be the stream's true length in bytes.
                        totalBytesRead += bytesRead;
                        // You've reached the end of the file
                        if (totalBytesRead == fileSize)
                        {
                            last = true;
                            // Copy to a new buffer that has the correct size
                            lastBuffer = new byte[bytesRead];
                            Array.Copy(buffer, 0, lastBuffer, 0, bytesRead);
                        }

                        if (first) //File creation
                        {
                            using (var contentStream = new MemoryStream())
                            {
                                var fileInfo = new FileCreationInformation
                                {
                                    ContentStream = contentStream,
                                    Url = fileName,
                                    Overwrite = true
                                };
                                // Files.Add is only queued here; the empty file creation and
                                // StartUpload reach the server together in the single ExecuteQuery
                                // below, and Overwrite replaces any existing file of that name.
                                var file = parentSPFolder.Files.Add(fileInfo);
                                // Only the bytes actually read are wrapped, so the offsets stay
                                // contiguous.
                                using (var bufferStream = new MemoryStream(buffer, 0, bytesRead))
                                {
                                    var result = file.StartUpload(uploadId, bufferStream);

                                    client.ExecuteQuery();
                                    // result.Value is filled in only by the ExecuteQuery round
                                    // trip, so it is read afterwards; it is the offset the next
                                    // block must be sent at.
                                    position = result.Value;
                                }
                                first = false;
                            }
                        }
                        else if (last) //Finish
                        {
                            // The continue and finish steps act on the file held by connectorFile,
                            // not on the one added above, so connectorFile must refer to the same
                            // target file.
                            var uploadedFile = ( connectorFile.File as OnlineFileAdaptor ).File;
                            // File has been uploaded, so you have to finalize the file upload.
                            using (var bufferStream = new MemoryStream(lastBuffer))
                            {
                                MfLog.Debug("done!");
                                // The offset passed here is the one returned by the previous step;
                                // FinishUpload closes the session identified by uploadId with the
                                // trimmed final block.
                                uploadedFile = uploadedFile.FinishUpload(uploadId, position, bufferStream);
                                client.ExecuteQuery();
                            }
                        }
                        else //Continue commands
                        {
                            var uploadedFile = ( connectorFile.File as OnlineFileAdaptor ).File;
                            using (var bufferStream = new MemoryStream(buffer, 0, bytesRead))
                            {
                                var result = uploadedFile.ContinueUpload(uploadId, position, bufferStream);
                                client.ExecuteQuery();
                                // Each ContinueUpload returns the new end offset, which becomes
                                // the starting offset for the next block.
                                position = result.Value;
                            }
                        }
                    }
                }
            }
        }

        public void UploadSmallFile(ConnectorIdentity objectId, IStreamWrapper content, IFolderAdaptor parentFolderAdaptor, IClientAdaptor client)
        {

            var folder = ( parentFolderAdaptor as OnlineFolderAdaptor ).Folder;
            using(var stream = content.Stream)
            {
                MfLog.Debug("Uploading...");
                FileCreationInformation newFile = new FileCreationInformation();
                // Rewinding lets a stream that has already been read from upload in full, so the
                // stream must be seekable.
                stream.Seek(0, SeekOrigin.Begin);
                newFile.ContentStream = stream;
                newFile.Url = Path.GetFileName(objectId.SharePointUrl.Value);
                newFile.Overwrite = true;
                // The add is only queued on folder.Files; ExecuteQuery sends the whole stream in
                // one request, replacing an existing file of the same name.
                folder.Files.Add(newFile);
                client.ExecuteQuery();
                MfLog.Debug("Done!");
            }

        }
    }
}
