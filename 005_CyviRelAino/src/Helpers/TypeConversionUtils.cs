/*
 * Converts M-Files API values into the backend's model types: data types into PropertyDataType,
 * object versions into ObjVer, and object file collections into ObjectFile lists. Each method is a
 * standalone static mapping, and the only shared state is the logger. CreateObjectFileList can
 * also read each file's text content through one of two vault connections, chosen by whether the
 * object has an external repository object ID.
 */
using CyviRel.ServerBackends.Common.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using MFilesAPI;
using SolviVio.Configuration.Logging;
using ObjVer = CyviRel.ServerBackends.Common.Model.ObjVer;
using ObjectFile = CyviRel.ServerBackends.Common.Model.ObjectFile;

namespace CyviRel.Aino.Helpers
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Requires all related helper methods to create object instances.")]
    public sealed class TypeConversionUtils
    {
        private static ILogger logger = LogManager.GetLogger(typeof(TypeConversionUtils));

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "This is quite a simple switch-case method.")]
        public static PropertyDataType? MapPropertyDataType(MFDataType mfDataType)
        {
            switch (mfDataType)
            {
                case MFDataType.MFDatatypeText:
                    return PropertyDataType.Text;

                case MFDataType.MFDatatypeInteger:
                    return PropertyDataType.Integer;

                case MFDataType.MFDatatypeFloating:
                    return PropertyDataType.Floating;

                case MFDataType.MFDatatypeDate:
                    return PropertyDataType.Date;

                case MFDataType.MFDatatypeTime:
                    return PropertyDataType.Time;

                case MFDataType.MFDatatypeTimestamp:
                    return PropertyDataType.Timestamp;

                case MFDataType.MFDatatypeBoolean:
                    return PropertyDataType.Boolean;

                case MFDataType.MFDatatypeLookup:
                    return PropertyDataType.Lookup;

                case MFDataType.MFDatatypeMultiSelectLookup:
                    return PropertyDataType.MultiSelectLookup;

                case MFDataType.MFDatatypeFILETIME:
                    return PropertyDataType.Integer;

                case MFDataType.MFDatatypeMultiLineText:
                    return PropertyDataType.MultiLineText;

                default:
                    return default(PropertyDataType?);
            }
        } //End of the method MapPropertyDataType

        /// <summary>
        /// A null source does not throw; it yields an ObjVer with fixed values and null repository
        /// fields. Otherwise each field is copied from the API object.
        /// </summary>
        public static ObjVer CreateObjVer(MFilesAPI.ObjVer source)
        {
            if (source == null)
            {
                return new ObjVer
                {
                    Type = 0,
                    Id = -1,
                    Version = -1,
                    ExternalRepositoryName = null,
                    ExternalRepositoryObjectId = null
                };
            }

            return new ObjVer
            {
                Type = source.Type,
                Id = source.ID,
                Version = source.Version,
                ExternalRepositoryName = source.ExternalRepositoryName,
                ExternalRepositoryObjectId = source.ExternalRepositoryObjectID
            };
        } //End of the method CreateObjVer

        /// <summary>
        /// Builds the model list for an object's files. When fileId is -1 it keeps all of them;
        /// when fileId is, say, 7, it keeps only entries whose ID is 7. When plain text is
        /// requested, it is read before the ID filter, so text is fetched for every file. A read
        /// failure ends the whole call after the failing file ID is logged.
        /// </summary>
        public static List<ObjectFile> CreateObjectFileList(List<MFilesAPI.ObjectFile> objectFiles, IVault vault, IVault permanentVault, MFilesAPI.ObjVer objVer, int fileId, bool includePlainText)
        {
            List<ObjectFile> files = new List<ObjectFile>();
            Stopwatch timer = Stopwatch.StartNew();
            logger.Trace($"Getting object files...");

            for (int i = 0, l = objectFiles.Count; i < l; i++)
            {
                // Stays empty when includePlainText is false, so the model carries an empty string
                // rather than null.
                string plainText = string.Empty;
                try
                {
                    if (includePlainText)
                    {
                        if (string.IsNullOrWhiteSpace(objVer.ObjID.ExternalRepositoryObjectID))
                        {
                            //API note: For getting the plain text contents, it SHOULD not matter whether the file is taken from the VM or permanent vault connection, no matter if it is File Externalized.
                            //However, if vault connection is used, the plain may might not be there at all. Therefore use the permanent vault connection if the object is File Externalized
                            plainText = vault.ObjectFileOperations.GetTextContentForFile(objVer, objectFiles[i].FileVer);
                        }
                        else
                        {
                            plainText = permanentVault.ObjectFileOperations.GetTextContentForFile(objVer, objectFiles[i].FileVer);
                        }
                    }
                }
                catch (Exception)
                {
                    logger.Error($"Failed to get text content for file {objectFiles[i].ID}.");
                    // A bare throw keeps the original exception and stack trace; the log line
                    // above adds which file failed.
                    throw;
                }

                if (fileId == -1 || fileId == objectFiles[i].ID)
                {
                    files.Add(new ObjectFile
                    {
                        Id = objectFiles[i].ID,
                        Version = objectFiles[i].Version,
                        Title = objectFiles[i].Title,
                        Extension = objectFiles[i].Extension,
                        LogicalSize = objectFiles[i].LogicalSize,
                        PlainText = plainText
                    });
                }
            }

            timer.Stop();
            logger.Trace($"Object files retrieved in {timer.ElapsedMilliseconds}ms.");

            return files;
        } //End of the method CreateObjectFileList
    }
}
