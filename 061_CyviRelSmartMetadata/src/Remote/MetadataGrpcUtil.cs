/*
 * Translates between the local prediction model and the gRPC predictor messages in both
 * directions. CreatePredictRequest builds an outgoing PredictRequest from a MetadataRequest. The
 * target object and its existing metadata form the vault object, each accepted file is added as
 * plain text with a detected language, and the requested property definition IDs are appended. On
 * the way back, ToValueSuggetion turns each reply suggestion into a PropertyValueSuggestion. It
 * uses MapPropertyDataValue to unwrap the typed union into a plain .NET value chosen by the
 * declared data type.
 */
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.ExternalConnectors.Libs.ServerBackendsUtils;
using CyviRel.Grpc;
using CyviRel.ServerBackends.Common;
using CyviRel.ServerBackends.Common.Grpc;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.ServerBackends.MetadataPredictor.Grpc;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.SmartMetadata.Remote
{
    public static class MetadataGrpcUtil
    {
        /// <summary>
        /// A null acceptedFileExtensions sends every file; otherwise a file is included only if the
        /// collection contains its extension, judged by that collection's own comparer. The
        /// propertyDefIds are copied as given, so duplicates stay in the request.
        /// </summary>
        public static PredictRequest CreatePredictRequest(MetadataRequest request, IEnumerable<int> propertyDefIds, ICollection<string> acceptedFileExtensions, double minimumLanguageConfidence = 0)
        {
            PredictRequest grpcRequest = new PredictRequest();
            grpcRequest.VaultObj = GrpcConversionUtils.CreateVaultObject(request.TargetObject, request.ExistingMetadata);

            List<ObjectFile> files = new List<ObjectFile>();

            foreach (var content in request.FileContents)
            {
                if (null == acceptedFileExtensions || acceptedFileExtensions.Contains(content.Extension))
                {
                    // it is perfectly ok to require get all the file data, since 1 GB single file will already be too large to be even transmitted and so we
                    // will have excessive amount of file data.
                    string textRepresentation = content.GetAsText(int.MaxValue);

                    var languageDetection = content.DetectLanguage();
                    var language = languageDetection.Language;
                    // Example: with minimumLanguageConfidence 0.5 and a detection confidence of
                    // 0.3, the detected language is replaced by "un". With the default of 0, the
                    // detected language is kept unless the confidence is negative.
                    if (languageDetection.Confidence < minimumLanguageConfidence)
                    {
                        language = "un";
                    }

                    // The file identity fields carry -1 and the title is left empty; only the
                    // text, language, extension and size come from the content.
                    ObjectFile file = new ObjectFile
                    {
                        PlainText = textRepresentation,
                        Language = language,
                        File = new File
                        {
                            // we don't know the file id even in ingestion since we might be using the prediction api to predict own objects
                            FileVer = new FileVer
                            {
                                FileId = new FileID
                                {
                                    InternalId = -1
                                },
                                InternalVersion = -1
                            },
                            Title = "",
                            Extension = content.Extension,
                            Size = content.Size
                        }
                    };
                    files.Add(file);
                }
            }

            grpcRequest.VaultObj.Files.AddRange(files);
            grpcRequest.PropertyDefIds.AddRange(propertyDefIds);

            return grpcRequest;
        }

        /// <summary>
        /// Creates a <see cref="PropertyValueSuggestion"/> from the given grpc suggestion value
        /// 
        /// This conversion keeps the business logic of suggested data structures still in client side local model objects
        /// </summary>
        /// <param name="suggestion"></param>
        /// <returns></returns>
        public static PropertyValueSuggestion ToValueSuggetion(PredictReply.Types.PropertyValueSuggestion suggestion)
        {
            // The declared type from the reply is read once for the local data type and again to
            // decode the value, so the two always agree.
            return new PropertyValueSuggestion
            {
                Confidence = suggestion.Confidence,
                PropertyDataType = GrpcUtil.MapPropertyDataType(suggestion.PropertyValue.Value.Type),
                PropertyDef = suggestion.PropertyValue.PropertyDef,
                Value = MapPropertyDataValue(suggestion.PropertyValue.Value.Type, suggestion.PropertyValue.Value.Data)
            };
        }

        /// <summary>
        /// Returns null when the union is missing, so a suggestion without data gets a null Value
        /// whatever its type.
        /// </summary>
        public static object MapPropertyDataValue(Datatype mfDataType, TypedValueUnion data)
        {
            if (null == data)
            {
                return null;
            }

            switch (mfDataType)
            {
                case Datatype.Text:
                    return data.Text;

                case Datatype.Integer:
                    // Integer is widened to long, so callers get a long for this type.
                    return (long)data.Integer;

                case Datatype.RealNumber:
                    return data.RealNumber;

                case Datatype.Date:
                    return data.Date.ToDateTime();

                case Datatype.Time:
                    return data.Time.ToDateTime();

                case Datatype.Timestamp:
                    return data.Timestamp.ToDateTime();

                case Datatype.Boolean:
                    return data.Boolean;

                // Lookup item names are parsed as IDs first. A name of "123" yields the long 123,
                // a name of "Acme" is returned as the string itself, and a missing or whitespace
                // name yields null.
                case Datatype.Lookup:
                    if (long.TryParse(data.Lookup?.ItemInfo?.Name, out long itemId))
                    {
                        return itemId;
                    }
                    else if (!string.IsNullOrWhiteSpace(data.Lookup?.ItemInfo?.Name))
                    {
                        return data.Lookup?.ItemInfo?.Name;
                    }
                    else
                    {
                        return null;
                    }
                case Datatype.MultiSelectLookup:
                    // Only the first selected value is considered, using the same ID-then-name
                    // rule as a single lookup. The result is therefore a single long or string,
                    // never a list.
                    if (long.TryParse(data.MultiSelectLookup.Values.First()?.ItemInfo?.Name, out long itemIds))
                    {
                        return itemIds;
                    }
                    else if (!string.IsNullOrWhiteSpace(data.MultiSelectLookup.Values.First()?.ItemInfo?.Name))
                    {
                        return data.MultiSelectLookup.Values.First()?.ItemInfo?.Name;
                    }
                    else
                    {
                        return null;
                    }
                case Datatype.Integer64:
                    return data.Integer64;

                case Datatype.MultiLineText:
                    return data.MultiLineText;

                // Data types not listed above fall back to an empty string rather than null.
                default:
                    return "";
            }
        }
    }
}
