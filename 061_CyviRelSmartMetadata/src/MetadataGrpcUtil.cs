using CyviRel.ExternalConnectors.Libs.ServerBackendsUtils;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;

using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.SmartMetadata
{
    /// <summary>
    /// Contains helper methods for working with metadata predictor gRPC data structures.
    /// </summary>
    public static class MetadataGrpcUtil
    {
        /// <summary>
        /// Creates a metadata predictor <see cref="CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest" /> for a given vault object based on an <see cref="IntelligenceRequest" />.
        /// </summary>
        /// <param name="request">The <see cref="IntelligenceRequest" /> to utilize.</param>
        /// <param name="vault">The <see cref="MFilesAPI.Vault" /> to utilize.</param>
        /// <param name="propertyDefIds">The target property definition IDs to recommend.</param>
        /// <param name="minimumLanguageConfidence">This value is a number in the range 0.0-1.0. Document language detection is used to detect language of text files. If the language detection confidence is lower than the specified value the "unknown" language is used instead. This parameter is optional, the default is 0.0.</param>
        /// <param name="acceptedFileExtensions">The file extensions to utilize when processing file data.
        /// If null or unspecified, all file contents will be appended.</param>
        public static CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest CreatePredictRequest(
            MetadataRequest request,
            MFilesAPI.Vault vault,
            IEnumerable<int> propertyDefIds,
            HashSet<string> acceptedFileExtensions,
            double minimumLanguageConfidence = 0.0)
        {
            var result = new CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest();

            // Add vault object data.
            result.VaultObj = GrpcConversionUtils.CreateVaultObject(request.TargetObject, request.ExistingMetadata);

            // Add selected file contents.
            var fileRequests = new List<CyviRel.ServerBackends.Common.ObjectFile>();
            foreach (var file in request.FileContents)
            {
                // A null set accepts every file. Otherwise the extension must match an entry
                // exactly, using the set's own comparer.
                if (acceptedFileExtensions != null && !acceptedFileExtensions.Contains(file.Extension))
                    continue;
                // int.MaxValue requests the whole text without truncation, so large files are sent
                // in full.
                string plainText = file.GetAsText(int.MaxValue);
                var languageResult = file.DetectLanguage();
                string language = languageResult.Language;
                // Confidence is compared with a strict less-than, so a detection exactly equal to
                // the minimum keeps its language. With the default of 0.0, the detected language
                // is always kept.
                if (languageResult.Confidence < minimumLanguageConfidence)
                    language = "un"; // Unknown language
                // The file has no vault file identity here, so -1 fills the ID and version, and
                // the title is left empty. Only the extension and size describe the file.
                var fileRequest = new ServerBackends.Common.ObjectFile()
                {
                    PlainText = plainText,
                    Language = language,
                    File = new CyviRel.Grpc.File()
                    {
                        FileVer = new CyviRel.Grpc.FileVer()
                        {
                            FileId = new CyviRel.Grpc.FileID() { InternalId = -1 },
                            InternalVersion = -1
                        },
                        Title = "",
                        Extension = file.Extension,
                        Size = file.Size
                    }
                };
                fileRequests.Add(fileRequest);
            }
            // Files are collected first and added in one call after filtering, so the object
            // carries only accepted files, in the order they were read.
            result.VaultObj.Files.AddRange(fileRequests);

            // Add target property definition IDs.
            result.PropertyDefIds.AddRange(propertyDefIds);

            return result;
        }

        /// <summary>
        /// Converts a <see cref="CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply.Types.PropertyValueSuggestion"/> to a <see cref="PropertyValueSuggestion" />.
        /// </summary>
        /// <param name="suggestion">The reply data to convert.</param>
        /// <returns>The converted suggestion.</returns>
        public static PropertyValueSuggestion ToValueSuggetion(
            CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictReply.Types.PropertyValueSuggestion suggestion)
        {
            // PropertyDataType and Value both come from the same wire type, so they always
            // describe the same kind of value.
            var result = new PropertyValueSuggestion()
            {
                Confidence = suggestion.Confidence,
                PropertyDataType = ServerBackends.Common.Grpc.GrpcUtil.MapPropertyDataType(suggestion.PropertyValue.Value.Type),
                PropertyDef = suggestion.PropertyValue.PropertyDef,
                Value = MapPropertyDataValue(suggestion.PropertyValue.Value.Type, suggestion.PropertyValue.Value.Data)
            };
            // Dates are returned as a plain "yyyy-MM-dd" string instead of a DateTime, so the
            // value set by MapPropertyDataValue is overwritten. For example, a suggested date of
            // 2020-03-05 becomes "2020-03-05" whatever the time zone.
            if (suggestion.PropertyValue.Value.Type == CyviRel.Grpc.Datatype.MfDatatypeDate)
            {
                // Handle date values because otherwise JSON (de)serialization can omit the time zone and shift the resulting date.
                // The JSON serializer is able to keep the time zone for the DateTime structure.

                result.Value =
                    DateTime
                    .SpecifyKind(suggestion.PropertyValue.Value.Data.Date.ToDateTime(), DateTimeKind.Local)
                    .ToString("yyyy-MM-dd");
            }
            return result;
        }

        /// <summary>
        /// Maps a m-files data type and grpc value to a common type.
        /// </summary>
        /// <param name="mfDataType">The m-files data type.</param>
        /// <param name="data">The grpc value.</param>
        /// <returns>The mapped value.</returns>
        public static object MapPropertyDataValue(
            CyviRel.Grpc.Datatype mfDataType, CyviRel.Grpc.TypedValueUnion data)
        {
            // A missing value union maps to null, which is distinct from the empty string returned
            // for uninitialized or unrecognised types.
            if (data is null)
                return null;

            switch (mfDataType)
            {
                case CyviRel.Grpc.Datatype.MfDatatypeText:
                    return data.Text;
                case CyviRel.Grpc.Datatype.MfDatatypeInteger:
                    // The 32-bit integer is widened to long, so integer and lookup results share
                    // one numeric type for callers.
                    return (long)data.Integer;
                case CyviRel.Grpc.Datatype.MfDatatypeFloating:
                    return data.RealNumber;
                case CyviRel.Grpc.Datatype.MfDatatypeDate:
                    return data.Date.ToDateTime();
                case CyviRel.Grpc.Datatype.MfDatatypeTime:
                    return data.Time.ToDateTime();
                case CyviRel.Grpc.Datatype.MfDatatypeTimestamp:
                    return data.Timestamp.ToDateTime();
                case CyviRel.Grpc.Datatype.MfDatatypeBoolean:
                    return data.Boolean;
                case CyviRel.Grpc.Datatype.MfDatatypeLookup:
                    {
                        // Predictor internally uses multi-select lookups for lookups.
                        // In the training data, the grpc ID is referenced as a string and not a number.
                        // This handles the correct parsing and mapping to a number.
                        var internalIdString = data.Lookup?.ItemInfo?.Name;
                        long internalId;
                        // TryParse yields false for a null or non-numeric name, so a missing
                        // lookup item or an item whose name is not a numeric ID is returned as
                        // null rather than throwing.
                        if (!long.TryParse(internalIdString, out internalId))
                            return null;
                        return internalId;
                    }
                case CyviRel.Grpc.Datatype.MfDatatypeMultiSelectLookup:
                    {
                        // Predictor internally uses multi-select lookups for lookups.
                        // In the training data, the grpc ID is referenced as a string and not a number.
                        // This handles the correct parsing and mapping to a number.
                        var internalIdString = data.MultiSelectLookup.Values.First()?.ItemInfo?.Name;
                        long internalId;
                        if (!long.TryParse(internalIdString, out internalId))
                            return null;
                        return internalId;
                    }
                case CyviRel.Grpc.Datatype.MfDatatypeInteger64:
                    return data.Integer64;
                case CyviRel.Grpc.Datatype.MfDatatypeMultiLineText:
                    return data.MultiLineText;
                // Uninitialized and any type not listed here give an empty string rather than
                // null.
                case CyviRel.Grpc.Datatype.MfDatatypeUninitialized:
                default:
                    return "";
            }
        }
    }
}
