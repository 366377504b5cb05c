/*
 * Builds the backend model's VaultObject from M-Files data in one of two ways. The first reads an
 * object version's files from the permanent vault and extracts their text. The second takes a
 * MetadataRequest that already carries file contents. Both share CreateObjVer and
 * CreatePropertyValues, and CreatePropertyValues drops any property whose data type
 * MapPropertyDataType returns null for. Each accepted file becomes an ObjectFile that holds its
 * plain text and a detected language code.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.ServerBackends.Common;
using CyviRel.ServerBackends.Common.Model;
using PropertyDataType = CyviRel.ServerBackends.Common.Model.PropertyDataType;
using ObjectFile = CyviRel.ServerBackends.Common.Model.ObjectFile;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectors.Libs.ServerBackendsUtils
{
    public sealed class TypeConversionUtils
    {

        #region Document Utils
        /// <summary>
        /// Integer and Integer64 both map to Integer, so the backend model cannot tell which one the
        /// source held.
        /// </summary>
        public static PropertyDataType? MapPropertyDataType(MFilesAPI.MFDataType mfDataType)
        {
            // Callers treat a null return as "skip this property", so adding a case here makes
            // that type appear in VaultObject property lists.
            switch (mfDataType)
            {
                case MFilesAPI.MFDataType.MFDatatypeText:
                    return PropertyDataType.Text;
                case MFilesAPI.MFDataType.MFDatatypeInteger:
                    return PropertyDataType.Integer;
                case MFilesAPI.MFDataType.MFDatatypeFloating:
                    return PropertyDataType.Floating;
                case MFilesAPI.MFDataType.MFDatatypeDate:
                    return PropertyDataType.Date;
                case MFilesAPI.MFDataType.MFDatatypeTime:
                    return PropertyDataType.Time;
                case MFilesAPI.MFDataType.MFDatatypeTimestamp:
                    return PropertyDataType.Timestamp;
                case MFilesAPI.MFDataType.MFDatatypeBoolean:
                    return PropertyDataType.Boolean;
                case MFilesAPI.MFDataType.MFDatatypeLookup:
                    return PropertyDataType.Lookup;
                case MFilesAPI.MFDataType.MFDatatypeMultiSelectLookup:
                    return PropertyDataType.MultiSelectLookup;
                case MFilesAPI.MFDataType.MFDatatypeInteger64:
                    return PropertyDataType.Integer;
                // Because of the .proto-file rules we needed to omit one index here.
                // Index 12 is reserved for the "FILETIME" type, but the parameter "mfDataType"
                // doesn't have that type nor corresponding index.
                case MFilesAPI.MFDataType.MFDatatypeMultiLineText:
                    return PropertyDataType.MultiLineText;
                default:
                    return null; // Ignore. Note: We don't support MFDataTypeUninitialized and MFDataTypeAcl
            }
        }

        /// <summary>
        /// The file extension filter is optional. Files the filter rejects get no text extraction
        /// and no language detection, and they are omitted from Files.
        /// </summary>
        public static VaultObject CreateVaultObject(
            MFilesAPI.ObjectVersionAndProperties objectToIndex,
            CyviRel.Extensibility.Applications.IApplicationContext appContext,
            ICollection<string> acceptedFileExtensions = null)
        {
            // The permanent vault supplies the file list and is also the fallback text source
            // below.
            MFilesAPI.Vault vault = appContext.PermanentVault;

            ObjVer objVer = CreateObjVer(objectToIndex.ObjVer);
            List<PropertyValue> properties = CreatePropertyValues(objectToIndex.Properties);

            List<ObjectFile> files = new List<ObjectFile>();
            MFilesAPI.ObjectFiles currentObjectFiles = vault.ObjectFileOperations.GetFiles(objectToIndex.ObjVer);
            // The loop runs from 1 through Count inclusive, matching the index range the
            // collection is read with. Starting at 0 or stopping before Count would read an
            // out-of-range entry or skip the last file.
            for (int i = 1; i <= currentObjectFiles.Count; i++)
            {
                // A null filter accepts every file. Contains uses the passed collection's own
                // comparer, so whether extension matching ignores case depends on that collection.
                if (acceptedFileExtensions == null || acceptedFileExtensions.Contains(currentObjectFiles[i].Extension))
                {
                    string plainText;
                    // Intelligence services extraction is used only when the host reports support
                    // for silent retrieval; otherwise the vault's own per-file text extraction is
                    // used.
                    if (appContext.ServerAccess.Capabilities.IntelligenceServices.HostSupportsSilentObjectTextRetrieval)
                    {
                        plainText = appContext.ServerAccess.IntelligenceServices.GetTextContent(
                            objectToIndex.ObjVer.ObjID,
                            currentObjectFiles[i].FileVer,
                            new ContentExtractionOptions()); // Return all text by default
                    }
                    else
                    {
                        plainText =
                            vault.ObjectFileOperations.GetTextContentForFile(
                                objectToIndex.ObjVer,
                                currentObjectFiles[i].FileVer);
                    }
                    // Language is detected from the extracted text of each accepted file, and this
                    // overload applies no confidence threshold.
                    ObjectFile of = new ObjectFile
                    {
                        Id = currentObjectFiles[i].ID,
                        Version = currentObjectFiles[i].Version,
                        Title = currentObjectFiles[i].Title,
                        Extension = currentObjectFiles[i].Extension,
                        LogicalSize = currentObjectFiles[i].LogicalSize,
                        PlainText = plainText,
                        Language = appContext.ServerAccess.IntelligenceServices.DetectTextLanguage(plainText).Language
                    };

                    files.Add(of);
                }
            }

            return new VaultObject
            {
                ObjVer = objVer,
                PropertyValues = properties,
                Files = files
            };
        }

        /// <summary>
        /// Files here come from the request, not from stored vault files, so they have no file
        /// identity. minimumLanguageConfidence sets the level below which a detected language is
        /// replaced.
        /// </summary>
        public static VaultObject CreateVaultObject(
            MetadataRequest request,
            double minimumLanguageConfidence = 0,
            ICollection<string> acceptedFileExtensions = null)
        {
            ObjVer objVer = CreateObjVer(request.TargetObject);
            List<PropertyValue> properties = CreatePropertyValues(request.ExistingMetadata);

            List<ObjectFile> files = new List<ObjectFile>();
            foreach (var fileInfo in request.FileContents)
            {
                if (acceptedFileExtensions == null || acceptedFileExtensions.Contains(fileInfo.Extension))
                {
                    // Passing int.MaxValue as the limit requests the file's full text.
                    var fileContent = fileInfo.GetAsText(int.MaxValue);
                    var langDetectionResult = fileInfo.DetectLanguage();
                    var lang = langDetectionResult.Language;

                    // For example, with a minimum of 0.6 a detection with confidence 0.4 becomes
                    // "un", while one at 0.6 keeps its language. With the default of 0, only a
                    // negative confidence would be replaced.
                    if (langDetectionResult.Confidence < minimumLanguageConfidence)
                    {
                        // Override "weak" language detection results
                        lang = "un";
                    }

                    // Id and Version are -1 and Title is empty because the request supplies no
                    // stored file identity for them.
                    ObjectFile of = new ObjectFile
                    {
                        Id = -1,
                        Version = -1,
                        Title = "",
                        Extension = fileInfo.Extension,
                        LogicalSize = fileInfo.Size,
                        PlainText = fileContent,
                        Language = lang,
                    };

                    files.Add(of);
                }
            }

            return new VaultObject
            {
                ObjVer = objVer,
                PropertyValues = properties,
                Files = files
            };
        }

        /// <summary>
        /// A null source gives Type 0 with Id and Version -1. Unlike the gRPC conversion, external
        /// repository fields are passed through unchanged and may be null.
        /// </summary>
        public static CyviRel.ServerBackends.Common.Model.ObjVer CreateObjVer(MFilesAPI.ObjVer? source)
        {
            if (source == null)
            {
                return new CyviRel.ServerBackends.Common.Model.ObjVer
                {
                    Type = 0,
                    Id = -1,
                    Version = -1,
                    ExternalRepositoryName = null,
                    ExternalRepositoryObjectId = null,
                };
            }

            return new CyviRel.ServerBackends.Common.Model.ObjVer
            {
                Type = source.Type,
                Id = source.ID,
                Version = source.Version,
                ExternalRepositoryName = source.ExternalRepositoryName,
                ExternalRepositoryObjectId = source.ExternalRepositoryObjectID,
            };
        }

        /// <summary>
        /// Each supported property keeps its raw Value object as is, so a DBNull or a boxed long is
        /// not replaced. An Integer64 value therefore keeps its long value while being typed
        /// Integer.
        /// </summary>
        private static List<PropertyValue> CreatePropertyValues(MFilesAPI.PropertyValues source)
        {
            var sourcePropertyValues = new List<PropertyValue>();

            foreach (MFilesAPI.PropertyValue propertyValue in source)
            {
                PropertyDataType? propertyDataType = MapPropertyDataType(propertyValue.TypedValue.DataType);

                if (propertyDataType == null)
                {
                    // The property's datatype is one we don't support and don't need to convert to VaultObject
                    // Ignore this property
                    continue;
                }

                // The cast only unwraps the nullable, which the check above guarantees has a
                // value.
                var pValue = new CyviRel.ServerBackends.Common.Model.PropertyValue
                {
                    PropertyDataType = (PropertyDataType)propertyDataType,
                    PropertyDef = propertyValue.PropertyDef,
                    Value = propertyValue.TypedValue.Value,
                };

                sourcePropertyValues.Add(pValue);
            }

            return sourcePropertyValues;
        }

        #endregion Document Utils

    }

}
