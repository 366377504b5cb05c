/*
 * Builds a gRPC IndexRequest for one object version. GrpcConversionUtils converts the object's
 * identity and property values. Each file, optionally filtered by extension, becomes an ObjectFile
 * carrying its metadata, its extracted plain text and a detected language. The application context
 * supplies both the vault and the server's intelligence services.
 */
using CyviRel.ExternalConnectors.Libs.ServerBackendsUtils;
using CyviRel.Grpc;
using CyviRel.ServerBackends.Common;
using CyviRel.ServerBackends.Indexer.Client;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.KnowledgeGraph
{
    internal class GrpcUtils
    {
        /// <summary>
        /// Passing null for acceptedFileExtensions accepts every file. An empty collection accepts
        /// none, which gives a request with property values but no files.
        /// </summary>
        public static IndexRequest CreateIndexRequest(MFilesAPI.ObjectVersionAndProperties objectToIndex, Extensibility.Applications.IApplicationContext appContext, ICollection<string> acceptedFileExtensions = null)
        {

            var vault = appContext.PermanentVault;

            var objVer = GrpcConversionUtils.CreateObjVer(objectToIndex.ObjVer);

            var propVals = GrpcConversionUtils.CreatePropertyValues(objectToIndex.Properties);

            var filesInObject = vault.ObjectFileOperations.GetFiles(objectToIndex.ObjVer);

            var fileList = new List<CyviRel.ServerBackends.Common.ObjectFile>();

            // The files collection is read with one-based indices, so the loop bounds run from 1
            // to Count inclusive.
            for (int i = 1; i <= filesInObject.Count; i++)
            {

                // Matching uses the passed collection's own Contains, so whether "PDF" matches
                // "pdf" depends on that collection's comparer.
                if(acceptedFileExtensions == null || acceptedFileExtensions.Contains(filesInObject[i].Extension))
                {
                    string txt;

                    // When the host reports support for silent retrieval, text comes from the
                    // intelligence services. Otherwise it is extracted through the vault's file
                    // operations for the same file version.
                    if (appContext.ServerAccess.Capabilities.IntelligenceServices.HostSupportsSilentObjectTextRetrieval)
                    {

                        txt = appContext.ServerAccess.IntelligenceServices.GetTextContent(objectToIndex.ObjVer.ObjID, filesInObject[i].FileVer, new Extensibility.IntelligenceServices.ContentExtractionOptions());

                    }
                    else
                    {

                        txt = vault.ObjectFileOperations.GetTextContentForFile(objectToIndex.ObjVer, filesInObject[i].FileVer);

                    }

                    // Language detection runs on whichever text was retrieved, so each accepted
                    // file costs one text extraction and one detection call.
                    var file = new CyviRel.ServerBackends.Common.ObjectFile()
                    {
                        File = new CyviRel.Grpc.File()
                        {
                            FileVer = new CyviRel.Grpc.FileVer()
                            {
                                FileId = new CyviRel.Grpc.FileID()
                                {
                                    InternalId = filesInObject[i].ID,
                                },
                                InternalVersion = filesInObject[i].Version,
                            },
                            Title = filesInObject[i].Title,
                            Extension = filesInObject[i].Extension,
                            Size = filesInObject[i].LogicalSize,
                        },
                        PlainText = txt,
                        Language = appContext.ServerAccess.IntelligenceServices.DetectTextLanguage(txt).Language

                    };

                    fileList.Add(file);

                }

                   
            }


            var request = new IndexRequest()
            {
                VaultObj = new VaultObj()
                {
                    ObjVer = objVer
                }
            };

            // The converted property values and the accepted files are appended after the object
            // initializer has built the VaultObj.
            request.VaultObj.PropertyValues.AddRange(propVals);
            request.VaultObj.Files.AddRange(fileList);


            return request;

        }
    }
}
