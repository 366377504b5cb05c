/*
 * Connects the vault's intelligence-service framework to a Computer Vision REST endpoint so that
 * image files receive metadata suggestions. The application creates one service, and the service
 * constructs a provider from each configuration it is given. The provider's ExtractMetadata
 * screens each file, then runs an analyze request and an OCR request in parallel. Each request
 * posts the raw image bytes and reads the JSON reply into the data-contract classes, which are
 * then turned into text-value suggestions keyed by identifier strings. The service registers those
 * same strings as terminology root types, and it passes its latest provider's DashboardData
 * (messages and timing) to the dashboard.
 */
namespace CyviRel.ExternalConnectors.CognitiveServices
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.Serialization;
    using System.Threading.Tasks;
    using System.Runtime.InteropServices;
    using CyviRel.Extensibility;
    using CyviRel.Extensibility.Applications;
    using SolviVio.Configuration;
    using CyviRel.Extensibility.Framework;
    using CyviRel.Extensibility.Framework.IntelligenceServices;
    using CyviRel.Extensibility.IntelligenceServices;
    using CyviRel.Extensibility.Framework.Terminologies;
    using CyviRel.Extensibility.Terminologies;
    using MFilesAPI;
    using CyviRel.Extensibility.Framework.Applications;
    using System.Diagnostics;
    using System.Runtime.Serialization.Json;

	/// <summary>
	/// Provider that does the extraction work for one configured service instance. Its
	/// configuration is fixed at construction and is only read afterwards, while its DashboardData
	/// is written concurrently by the two parallel request tasks.
	/// </summary>
	public class CognitiveServicesIntelligenceProvider : MarshalByRefObject, IIntelligenceProvider, IDisposable
    {
        /// <summary>
        /// Owning service, notified on Dispose so it can drop its reference to this provider.
        /// </summary>
        private CognitiveServicesIntelligenceService parentService;
        private bool disposed;

        public string Name { get; private set; }
        public Configuration StructureConfiguration { get; private set; }
        public IntelligenceServiceConfiguration Configuration { get; private set; }

        /// <summary>
        /// Per-provider statistics and message log, written from both parallel request lambdas in
        /// ExtractMetadata and handed to the dashboard by the service.
        /// </summary>
        internal DashboardData DashboardData { get; private set; } = new DashboardData();

        public CyviRel.Extensibility.IntelligenceServices.IntelligenceServiceDeclaration Declaration
        {
            get
            {
                return this.Configuration.Declaration;
            }
        }
        /// <summary>
        /// Computed once in the constructor; when false, every ExtractMetadata call throws before
        /// touching any file.
        /// </summary>
        public bool CanExtractMetadata { get; private set; }


        /// <summary>
        /// Identifier strings attached to each suggestion; InitializeTerminology registers these
        /// same fields as root terms, so a new identifier must also be added to that list.
        /// </summary>
        internal static readonly string IDENTIFIER_DESC_TAG = "Tag/Secondary";
        internal static readonly string IDENTIFIER_CAPTION = "Caption";
        internal static readonly string IDENTIFIER_CATEGORY = "Category";
        internal static readonly string IDENTIFIER_FACE = "Face";
        internal static readonly string IDENTIFIER_TAG = "Tag";
        internal static readonly string IDENTIFIER_OCR_TEXT = "OCR/Text";
        internal static readonly string IDENTIFIER_IMG_FORMAT = "Image/Format";
        internal static readonly string IDENTIFIER_IMG_WIDTH = "Image/Width";
        internal static readonly string IDENTIFIER_IMG_HEIGHT = "Image/Height";

        /// <summary>
        /// Entries carry no leading dot and are compared with IFileContentSource.Extension ignoring
        /// case, so "JPG" and "jpg" both match.
        /// </summary>
        internal static readonly string[] supportedList = new string[] { "jpg", "jpeg", "png", "gif", "bmp" };

        public CognitiveServicesIntelligenceProvider(CognitiveServicesIntelligenceService parentService, string instanceName, IntelligenceServiceConfiguration<Configuration> config, bool hasConfigurationErrors)
        {
            this.parentService = parentService;

            this.Configuration = config;
            this.StructureConfiguration = config.CustomConfiguration;
            this.Name = instanceName;

            // Example: a declaration with Enabled true but hasConfigurationErrors true gives
            // false, and the provider refuses all extraction requests.
            this.CanExtractMetadata = this.Configuration.Declaration.Enabled && !hasConfigurationErrors;
        }
        public void Dispose()
        {
            // If we had unmanaged resources, we would dispose them here.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The disposed flag makes a repeated Dispose call a no-op, so the parent is notified at
        /// most once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if ((!this.disposed))
            {
                if ((this.parentService != null))
                {
                    // Lets the service clear its dashboard reference if this is still the provider
                    // it constructed most recently.
                    this.parentService.NotifyProviderDisposed(this);
                }
                this.disposed = true;
            }
        }
        /// <summary>
        /// For each supported file, runs the enabled analyze and OCR requests side by side, then
        /// appends their suggestions to one shared result. Unsupported files are skipped without a
        /// message. A failing request only logs to the dashboard and marks the result
        /// non-cacheable, so suggestions from the other request and from other files are still
        /// returned.
        /// </summary>
        public CyviRel.Extensibility.IntelligenceServices.MetadataResult ExtractMetadata(CyviRel.Extensibility.Applications.IOperationContext operationContext, CyviRel.Extensibility.IntelligenceServices.MetadataRequest input)
        {
            if (!this.CanExtractMetadata)
            {
                // The message includes the vault name and GUID so an administrator can tell which
                // vault's configuration needs attention.
                string instruction = "Please use the M-Files Admin tool to review and correct the configuration in the vault " + operationContext.TransactionVault.Name  + " (" + operationContext.TransactionVault.GetGUID() + "). Note that configuration issues may also result from changes in the vault metadata structure.";
                throw new ApplicationException("Metadata could not be automatically extracted. The M-Files Image Analysis intelligence service is disabled or has an invalid configuration. " + instruction);
            }

            MetadataResult finalResults = new MetadataResult();
            foreach(IFileContentSource fileContents in input.FileContents)
            {
                if (IsSupportedFile(fileContents))
                {
                    // This overload also stores the configured queue length in DashboardData, and
                    // later AddMsg calls without a length reuse it.
                    DashboardData.AddMsg("Analyzing '." + fileContents.Extension + "' file.", StructureConfiguration.DashboardMsgQueueLength);

                    // Each lambda writes only its own result variable, so the two tasks never add
                    // to the same suggestion list. When a request is disabled or throws, its
                    // variable stays an empty result and the merge loops below add nothing from
                    // it.
                    MetadataResult analyzeRes = new MetadataResult();
                    MetadataResult ocrRes = new MetadataResult();

                    // Parallel.Invoke returns only after both lambdas finish, so the merge below
                    // sees both results, with analyze suggestions added before OCR suggestions.
                    Parallel.Invoke(
                        () => 
                        {
                            try
                            {
                                if (StructureConfiguration.AnalyzeEnabled)
                                {
                                    // A null configured value falls back to all four features.
                                    // With the default, the request path becomes
                                    // "analyze?visualFeatures=categories,description,faces,tags",
                                    // appended to the base URI.
                                    string analyzeFeatures = StructureConfiguration.VisualFeatures ?? "categories,description,faces,tags";   //categories, tags, faces, description
                                    string analyzeParams = "analyze?visualFeatures=" + analyzeFeatures;
                                    analyzeRes = RequestCSService(fileContents, analyzeParams);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any analyze failure, whether network, HTTP or JSON, marks the
                                // whole result for this call as not cacheable, even if other files
                                // succeeded.
                                finalResults.Cacheable = false;
                                DashboardData.AddMsg("Error (analyze): " + ex.Message.ToString());
                            }
                            return;
                        },
                        () => 
                        {
                            try
                            {
                                if (StructureConfiguration.OcrEnabled)
                                {
                                    // Example: OcrLanguage "en" yields
                                    // "ocr?language=en&detectOrientation=true". The language value
                                    // is inserted without escaping.
                                    string ocrParams = "ocr?language=" + StructureConfiguration.OcrLanguage + "&detectOrientation=true";
                                    ocrRes = RequestCSService(fileContents, ocrParams);
                                }
                            }
                            catch (Exception ex)
                            {
                                finalResults.Cacheable = false;
                                DashboardData.AddMsg("Error (ocr): " + ex.Message.ToString());
                            }
                            return;
                        }
                    );

                    // analyze results
                    foreach (MetadataSuggestion sugg in analyzeRes.Suggestions)
                    {
                        finalResults.Suggestions.Add(sugg);
                    }

                    // ocr results 
                    foreach (MetadataSuggestion sugg in ocrRes.Suggestions)
                    {
                        finalResults.Suggestions.Add(sugg);
                    }
                }
            }

            // The result is empty when no file passes IsSupportedFile or when every enabled
            // request failed.
            return finalResults;
        }

        /// <summary>
        /// Sends one POST with the file as an octet-stream body to the base URI plus the given path
        /// and query, and converts the JSON reply into suggestions. Exceptions from the web request
        /// or the deserializer propagate to the calling lambda. Duration is recorded only when the
        /// call reaches the end, so failures and the missing-URI case do not affect the average.
        /// </summary>
        private MetadataResult RequestCSService(IFileContentSource fileContents, string requestParams)
        {
            MetadataResult result = new MetadataResult();

            // Guarantees a slash between the base and the request path. For example, a base ending
            // in "v1.0" becomes "v1.0/" before "ocr?..." is appended.
            string uriBase = FixTrailingSlash(StructureConfiguration.UriBase);
            Stopwatch sw = Stopwatch.StartNew();

            if (uriBase == null)
            {
                DashboardData.AddMsg("Error: No URI Base specified in configuration.");
                return result;
            }
                        
            // Declared outside the using block because the response is read after the file stream
            // has been disposed.
            Stream responseStream = null;
            
            // webrequest with stream
            using (Stream fileStream = fileContents.GetFileStream())
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(uriBase + requestParams);
                httpWebRequest.Method = "POST";
                httpWebRequest.Accept = "application/json";
                // The configured API key is sent as the subscription-key header on every request.
                httpWebRequest.Headers.Add("Ocp-Apim-Subscription-Key", StructureConfiguration.ApiKey);
                httpWebRequest.ContentType = "application/octet-stream";
                // The whole file is copied into the request body before GetResponse, which sends
                // the request and waits for the reply.
                Stream theStream = httpWebRequest.GetRequestStream();
                fileStream.CopyTo(theStream);
                responseStream = httpWebRequest.GetResponse().GetResponseStream();
            }

            // convert json to data structure
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ComputerVisionResponse));
            // DataContractJsonSerializer fills members by their DataMember names and leaves absent
            // ones at their defaults, which is why the conversion step checks each section for
            // null.
            ComputerVisionResponse deserializedResponse = (ComputerVisionResponse)serializer.ReadObject(responseStream);

            ConvertResponseToResults(result, deserializedResponse);

            responseStream.Close();

            // update timing info
            sw.Stop();
            // Converts milliseconds to seconds, so 1500 ms is recorded as 1.5.
            DashboardData.UpdateAvgDuration((1.0 * sw.ElapsedMilliseconds) / 1000.0);

            return result;
        }

        private string FixTrailingSlash(string uri)
        {
            if (uri == null)
            {
                return null;
            }
            if ((uri.Length > 1) && (uri.Substring(uri.Length - 1, 1).Equals("/")))
            {
                return uri;
            }
            else
            {
                return uri + "/";
            }
        }

        /// <summary>
        /// The same response type serves both request kinds, so each section is converted only when
        /// present. Captions, categories and tags carry the service's own scores. Description tags,
        /// faces and OCR text use the configured default confidences, and image metadata is fixed
        /// at 1.0.
        /// </summary>
        private void ConvertResponseToResults(MetadataResult result, ComputerVisionResponse deserializedResponse)
        {
            // description, tags and captions
            if (deserializedResponse.Description != null)
            {
                // Each description tag becomes its own suggestion, all with the same configured
                // secondary confidence.
                foreach (string tag in deserializedResponse.Description.Tags)
                {
                    result.Suggestions.Add(new TextValueMetadataSuggestion(IDENTIFIER_DESC_TAG, tag, StructureConfiguration.TagsSecondaryConfidence));
                }
                foreach (Caption cap in deserializedResponse.Description.Captions)
                {
                    result.Suggestions.Add(new TextValueMetadataSuggestion(IDENTIFIER_CAPTION, cap.Text, cap.Confidence));
                }                
            }

            // categories
            if (deserializedResponse.Categories != null)
            {
                foreach (Category cat in deserializedResponse.Categories)
                {
                    result.Suggestions.Add(new TextValueMetadataSuggestion(IDENTIFIER_CATEGORY, cat.Name, cat.Score));
                }                            
            }

            // faces
            if (deserializedResponse.Faces != null)
            {
                foreach (Face faces in deserializedResponse.Faces)
                {
                    // Gender and age are combined into one value. For example, Gender "Female"
                    // with Age 30 gives "Female(30)".
                    result.Suggestions.Add(new TextValueMetadataSuggestion(IDENTIFIER_FACE, faces.Gender + "(" + faces.Age.ToString() + ")", StructureConfiguration.FacesConfidence));
                }
            }

            // tags
            if (deserializedResponse.Tags != null)
            {
                foreach (TagStructure tag in deserializedResponse.Tags)
                {
                    result.Suggestions.Add(new TextValueMetadataSuggestion(IDENTIFIER_TAG, tag.Name, tag.Confidence));
                }
            }

            // regions (OCR)
            if (deserializedResponse.Regions != null)
            {
                // All regions are folded into a single OCR suggestion. Words end with a space and
                // lines end with a newline, so lines ["Hello","world"] and ["Bye"] give "Hello
                // world " + NewLine + "Bye " + NewLine. A regions list with no lines still adds
                // one suggestion whose text is empty.
                string regionText = "";
                foreach (Region region in deserializedResponse.Regions)
                {
                    if (region.Lines != null)
                    {
                        foreach (Lines line in region.Lines)
                        {
                            if (line.Words != null)
                            {
                                foreach (Words word in line.Words)
                                {
                                    regionText += word.Text + " ";
                                }
                            }
                            regionText += Environment.NewLine;
                        }
                    }
                    
                }
                result.Suggestions.Add(new TextValueMetadataSuggestion(IDENTIFIER_OCR_TEXT, regionText, StructureConfiguration.OcrConfidence));
            }

            // meta data
            if (deserializedResponse.Metadata != null)
            {
                // Format is added only when present. Width and height are ints, so absent values
                // arrive as 0 and are still added as "0".
                if (deserializedResponse.Metadata.Format != null)
                {
                    result.Suggestions.Add(new TextValueMetadataSuggestion(IDENTIFIER_IMG_FORMAT, deserializedResponse.Metadata.Format, 1.0));
                }
                result.Suggestions.Add(new TextValueMetadataSuggestion(IDENTIFIER_IMG_WIDTH, deserializedResponse.Metadata.Width.ToString(), 1.0));
                result.Suggestions.Add(new TextValueMetadataSuggestion(IDENTIFIER_IMG_HEIGHT, deserializedResponse.Metadata.Height.ToString(), 1.0));
            }
        }

        /// <summary>
        /// Accepts a file only if its extension is listed, its size is strictly below 4194304
        /// bytes, and its decoded image is larger than 50 pixels in both dimensions. For example,
        /// 51x51 passes, while 50x200 fails. The image is decoded only after the first two checks
        /// pass. An undecodable stream makes Image.FromStream throw, and because ExtractMetadata
        /// calls this method outside its try blocks, that exception leaves ExtractMetadata.
        /// </summary>
        private bool IsSupportedFile(IFileContentSource fileContent)
        {
            string filePathExtension = fileContent.Extension;
            bool isSupportedExtension = supportedList.Any(@extension => filePathExtension.Equals(@extension, StringComparison.InvariantCultureIgnoreCase));
            bool isSupportedSizeMax = (fileContent.Size < 4194304);
            bool isSupportedSizeMin = false;
            if (isSupportedExtension && isSupportedSizeMax)
            {
                using (Stream fileStream = fileContent.GetFileStream())
                {
                    // Image.FromStream is called with color management and image-data validation
                    // both turned off. GetFileStream is called here and again in each request, up
                    // to three times per file.
                    Size imageSize = Image.FromStream(fileStream, false, false).Size;
                    isSupportedSizeMin = ((imageSize.Height > 50) && (imageSize.Width > 50));
                }
            }
            return isSupportedExtension && isSupportedSizeMax && isSupportedSizeMin;            
        }
    }

    //
    // main service entry point
    //

    public class CognitiveServicesIntelligenceService : CyviRel.Extensibility.Framework.IntelligenceServices.IntelligenceService<IntelligenceServiceConfiguration<Configuration>>
    {
        public override string Name
        {
            get
            {
                return "M-Files Image Analysis";
            }
        }

        /// <summary>
        /// Fixed identity of this service; keep it unchanged so the service is recognised
        /// consistently.
        /// </summary>
        public override System.Guid Guid
        {
            get
            {
                return new Guid("5BE418A7-1CE1-484D-A661-5E3645461E88");
            }
        }

        /// <summary>
        /// Holds the provider from the latest Construct call. It is null before any call, and it is
        /// reset to null when that same provider is disposed.
        /// </summary>
        private CognitiveServicesIntelligenceProvider activeProviderCanBeNull;

        /// <summary>
        /// Terminology is filled at construction, so GetTerminology can return the root terms
        /// before any provider exists.
        /// </summary>
        public CognitiveServicesIntelligenceService(IOperationContext operationContext, VaultApplication vaultApplication)
            : base(operationContext, vaultApplication)
        {
            InitializeTerminology();
        }
        /// <summary>
        /// The instance name is ignored; every instance gets the same embedded default
        /// configuration.
        /// </summary>
        public override string GetDefaultConfigurationString(IOperationContext operationContext, string instance)
        {
            return Configuration.GetDefaultConfiguration();
        }

        /// <summary>
        /// Uses whichever provider was constructed last, which may be null, regardless of the
        /// requested instance.
        /// </summary>
        public override string GetDashboardContent(IOperationContext operationContext, string instance)
        {
            var instanceDashboard = DashboardGenerator.CreateInstanceDashboard(activeProviderCanBeNull);
            return instanceDashboard.ToString();
        }

        //
        // Construct service and return it
        //
        public override CyviRel.Extensibility.IntelligenceServices.IIntelligenceProvider Construct(string instanceName, IntelligenceServiceConfiguration<Configuration> config, bool hasConfigurationErrors)
        {
            // Each call replaces the stored reference. Disposing an earlier provider later does
            // not clear it, because NotifyProviderDisposed compares references.
            this.activeProviderCanBeNull = new CognitiveServicesIntelligenceProvider(this, instanceName, config, hasConfigurationErrors);
            return this.activeProviderCanBeNull;
        }
        internal void NotifyProviderDisposed(CognitiveServicesIntelligenceProvider provider)
        {
            if ((this.activeProviderCanBeNull == provider))
            {
                this.activeProviderCanBeNull = null;
            }
        }

        public TerminologyRaw Terminology { get; } = new TerminologyRaw(null);

        /// <summary>
        /// Adds the identifier strings as root term types once. The emptiness check makes repeated
        /// calls leave the thesaurus unchanged.
        /// </summary>
        public void InitializeTerminology()
        {
            if ((!this.Terminology.Thesaurus.IsEmpty))
            {
                return;
            }

            this.Terminology.Thesaurus.AddRootTermsAsTypes(new string[]
                    {
                        CognitiveServicesIntelligenceProvider.IDENTIFIER_IMG_FORMAT,
                        CognitiveServicesIntelligenceProvider.IDENTIFIER_IMG_HEIGHT,
                        CognitiveServicesIntelligenceProvider.IDENTIFIER_IMG_WIDTH,
                        CognitiveServicesIntelligenceProvider.IDENTIFIER_OCR_TEXT,
                        CognitiveServicesIntelligenceProvider.IDENTIFIER_TAG,
                        CognitiveServicesIntelligenceProvider.IDENTIFIER_DESC_TAG,
                        CognitiveServicesIntelligenceProvider.IDENTIFIER_CAPTION,
                        CognitiveServicesIntelligenceProvider.IDENTIFIER_CATEGORY,
                        CognitiveServicesIntelligenceProvider.IDENTIFIER_FACE
                    });
        }

        /// <summary>
        /// The same terminology is returned for every provider id.
        /// </summary>
        public override ITerminology GetTerminology(IOperationContext operationContext, string providerId)
        {
            return this.Terminology;
        }
	}

    /// <summary>
    /// JSON reply of both request kinds; DataMember names match the JSON keys, and the C# property
    /// names may differ.
    /// </summary>
    [DataContract]
    public class ComputerVisionResponse
    {
        [DataMember(Name = "description")]
        public Description Description { get; set; }
        [DataMember(Name = "categories")]
        public List<Category> Categories { get; set; }
        [DataMember(Name = "faces")]
        public List<Face> Faces { get; set; }
        [DataMember(Name = "tags")]
        public List<TagStructure> Tags { get; set; }
        [DataMember(Name = "regions")]
        public List<Region> Regions { get; set; }
        [DataMember(Name = "metadata")]
        public Metadata Metadata { get; set; }
    }
    /// <summary>
    /// Image format and pixel size; width and height become suggestions with confidence 1.0.
    /// </summary>
    [DataContract]
    public class Metadata
    {
        [DataMember(Name = "format")]
        public string Format { get; set; }
        [DataMember(Name = "width")]
        public int Width { get; set; }
        [DataMember(Name = "height")]
        public int Height { get; set; }
    }
    /// <summary>
    /// OCR text block made of lines of words. The conversion uses only Lines, ignoring the bounding
    /// box string.
    /// </summary>
    [DataContract]
    public class Region
    {
        [DataMember(Name = "boundingBox")]
        public string BoundingBox { get; set; }
        [DataMember(Name = "lines")]
        public List<Lines> Lines { get; set; }
    }
    [DataContract]
    public class Regions
    {
        [DataMember(Name = "boundingBox")]
        public string BoundingBox { get; set; }
        [DataMember(Name = "lines")]
        public List<Lines> Lines { get; set; }

    }
    /// <summary>
    /// One OCR line; its Words' Text values are joined with spaces in ConvertResponseToResults.
    /// </summary>
    [DataContract]
    public class Lines
    {
        [DataMember(Name = "boundingBox")]
        public string BoundingBox { get; set; }
        [DataMember(Name = "words")]
        public List<Words> Words { get; set; }
    }
    [DataContract]
    public class Words
    {
        [DataMember(Name = "boundingBox")]
        public string BoundingBox { get; set; }
        [DataMember(Name = "text")]
        public string Text { get; set; }
    }
    /// <summary>
    /// Tags here are plain strings without scores, unlike TagStructure, so they receive the
    /// configured secondary confidence.
    /// </summary>
    [DataContract]
    public class Description
    {
        [DataMember(Name = "tags")]
        public List<string> Tags { get; set; }
        [DataMember(Name = "captions")]
        public List<Caption> Captions { get; set; }
    }
    /// <summary>
    /// Entry of the top-level "tags" array, whose confidence is passed through unchanged as the
    /// suggestion's confidence.
    /// </summary>
    [DataContract]
    public class TagStructure  // had to rename due to global conflict
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "confidence")]
        public double Confidence { get; set; }
    }
    /// <summary>
    /// Score is used directly as the suggestion confidence.
    /// </summary>
    [DataContract]
    public class Category
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "score")]
        public double Score { get; set; }
    }
    [DataContract]
    public class Caption
    {
        [DataMember(Name = "text")]
        public string Text { get; set; }
        [DataMember(Name = "confidence")]
        public double Confidence { get; set; }
    }
    /// <summary>
    /// Only Gender and Age feed the suggestion text; the face suggestion's confidence comes from
    /// configuration.
    /// </summary>
    [DataContract]
    public class Face
    {
        [DataMember(Name = "age")]
        public int Age { get; set; }
        [DataMember(Name = "gender")]
        public string Gender { get; set; }
        [DataMember(Name = "faceRectangle")]
        public FaceRectangle FaceRectangle { get; set; }
    }
    [DataContract]
    public class FaceRectangle
    {
        [DataMember(Name = "top")]
        public int Top { get; set; }
        [DataMember(Name = "left")]
        public int Left { get; set; }
        [DataMember(Name = "width")]
        public int Width { get; set; }
        [DataMember(Name = "height")]
        public int Height { get; set; }
    }

    //
    // M-Files VAF configuration service is the instatiate confirugation class
    //

    [JsonConfEditor]
    [DataContract]
    public class Configuration
    {
        /// <summary>
        /// Loads the embedded default-configuration resource bytes and decodes them as UTF-8. Any
        /// failure is rethrown with the full inner exception text included in the message.
        /// </summary>
        internal static string GetDefaultConfiguration()
        {
            try
            {
                var configFileData = CyviRel.ExternalConnectors.CognitiveServices.Properties.Resources.default_config;
                return System.Text.Encoding.UTF8.GetString(configFileData);
            }
            catch (Exception e)
            {
                throw new Exception("M-Files Image Analysis: Could not load the default configuration. " + e.ToString());
            }
        }

        /// <summary>
        /// Sent as the subscription-key header on every request; marked as a password and
        /// changeable only by a system administrator.
        /// </summary>
        [DataMember(Name = "apiKey")]
        [JsonConfEditor(Label = "API Key", IsRequired = true, HelpText = "The API key acquired from the MS Computer Vision subscription.")]
        [Security(IsPassword = true, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string ApiKey { get; set; }

        /// <summary>
        /// When false, no OCR request is sent and no OCR text suggestion is produced.
        /// </summary>
        [DataMember(Name = "ocrEnabled")]
        [JsonConfEditor(Label = "OCR Enabled", HelpText = "Use OCR to extract text from images. (Creates a separete MS Computer Vision API request.)", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public bool OcrEnabled { get; set; }

        /// <summary>
        /// Request paths such as "analyze?..." are appended to this value after a trailing slash is
        /// ensured. When null, each request logs an error and returns no suggestions.
        /// </summary>
        [DataMember(Name = "uriBase")]
        [JsonConfEditor(Label = "URI Base", HelpText = "The address of the related cloud service. Free MS Computer Vision trial subscription keys are generated in the westcentralus region, so if you are using a free trial subscription key, you should not need to change this region.", DefaultValue = "https://westcentralus.api.cognitive.microsoft.com/vision/v1.0/")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string UriBase { get; set; } = "https://westcentralus.api.cognitive.microsoft.com/vision/v1.0/";

        /// <summary>
        /// When false, no analyze request is sent, so no caption, category, tag or face suggestions
        /// appear.
        /// </summary>
        [DataMember(Name = "analyzeEnabled")]
        [JsonConfEditor(Label = "Analyze Enabled", HelpText = "Extract categories, description, tags, and faces from images. (Creates a separete MS Computer Vision API request.)", DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public bool AnalyzeEnabled { get; set; } = true;

        /// <summary>
        /// Copied verbatim into the analyze query. When null, ExtractMetadata substitutes the same
        /// four features.
        /// </summary>
        [DataMember(Name = "visualFeatures")]
        [JsonConfEditor(Label = "Visual Features", HelpText = "Options: categories,description,faces,tags", Hidden = true, DefaultValue = "categories,description,faces,tags")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string VisualFeatures { get; set; } = "categories,description,faces,tags";

        /// <summary>
        /// Inserted into the OCR query as the language parameter.
        /// </summary>
        [DataMember(Name = "ocrLanguage")]
        [JsonConfEditor(Label = "OCR Language", HelpText = "Natural language for OCR (such as en, fr, or fi).", DefaultValue = "en")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string OcrLanguage { get; set; } = "en";

        /// <summary>
        /// Confidence given to the single OCR text suggestion, because the response carries no
        /// score for it; the editor limits it to 0.0 to 1.0.
        /// </summary>
        [DataMember(Name = "ocrConfidence", IsRequired = false)]
        [JsonConfFloatEditor(Label = "OCR Confidence Default", HelpText = "Confidence assigned to OCR suggestions. (Currently, the MS Cognitive Services Computer Vision API does not provide confidence estimate for this.)", Min = 0.0, Max = 1.0, Hidden = true, DefaultValue = 0.8)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public double OcrConfidence { get; set; } = 0.8;

        /// <summary>
        /// Confidence given to each description tag suggestion.
        /// </summary>
        [DataMember(Name = "tagsSecondaryConfidence", IsRequired = false)]
        [JsonConfFloatEditor(Label = "Tags/Secondary OCR Confidence Default", HelpText = "Confidence assigned to Tags/Secondary suggestions. (Currently, the MS Cognitive Services Computer Vision API does not provide confidence estimate for this.)", Min = 0.0, Max = 1.0, Hidden = true, DefaultValue = 0.8)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public double TagsSecondaryConfidence { get; set; } = 0.8;

        /// <summary>
        /// Confidence given to each face suggestion.
        /// </summary>
        [DataMember(Name = "facesConfidence", IsRequired = false)]
        [JsonConfFloatEditor(Label = "Faces Confidence Default", HelpText = "Confidence assigned to Faces suggestions. (Currently, the MS Cognitive Services Computer Vision API does not provide confidence estimate for this.)", Min = 0.0, Max = 1.0, Hidden = true, DefaultValue = 0.8)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public double FacesConfidence { get; set; } = 0.8;

        // private config settings
        [DataMember(Name = "dashboardMsgQueueLength", IsRequired = false)]
        [JsonConfIntegerEditor(Label = "Dashboard Message Queue Length", Hidden = true, DefaultValue = 30)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public int DashboardMsgQueueLength { get; set; } = 30;
    }

	/// <summary>
	/// Vault application hosting the single intelligence service; Services returns the field set in
	/// CreateServices, which holds null until that method has run.
	/// </summary>
	public class CognitiveServicesApplication : VaultApplication
    {
        public override IEnumerable<IService> Services
        {
            get
            {
                return new IService[] { this.factory };
            }
        }

        private CognitiveServicesIntelligenceService factory;

        protected override void CreateServices(IOperationContext operationContext)
        {
            this.factory = new CognitiveServicesIntelligenceService(operationContext, this);
        }
	}

    /// <summary>
    /// Runtime statistics and a bounded message log for the dashboard. Timing updates are done
    /// under a lock, while messages go into a concurrent queue because both request tasks log at
    /// the same time.
    /// </summary>
    internal class DashboardData
    {
        public DateTime CreatedDateTime { get; private set; }
        public DateTime MostRecentAccessDateTime { get; private set; }
        public long Counter { get; private set; }
        public double AvgDuration { get; set; }
        public ConcurrentQueue<string> MsgQueue { get; private set; } = new ConcurrentQueue<string>();
        /// <summary>
        /// Starts at 50 until the first AddMsg call that passes a length replaces it with the
        /// configured value.
        /// </summary>
        public int QueueLength { get; private set; } = 50;

        /// <summary>
        /// Running total of successful request durations, in seconds, used to recompute the
        /// average.
        /// </summary>
        private double SumDuration;

        public DashboardData()
        {
            this.CreatedDateTime = DateTime.Now;
            this.MostRecentAccessDateTime = DateTime.Now;
        }
        /// <summary>
        /// Under one day, the raw request count is returned. Otherwise the count is divided by
        /// elapsed days; for example, 30 requests over 2.5 days give 12.
        /// </summary>
        internal double UsagePerDay()
        {
            double usage = (DateTime.Now - CreatedDateTime).TotalDays;
            if (usage < 1.0)
            {
                return Counter;
            }
            return (Counter * 1.0) / usage;
        }
        /// <summary>
        /// Example: durations 1.0 and 2.0 give SumDuration 3.0, Counter 2 and AvgDuration 1.5. The
        /// lock keeps the sum, count and average consistent when the two request tasks finish
        /// together.
        /// </summary>
        internal void UpdateAvgDuration(double dur)
        {
            lock(this)
            {
                SumDuration += dur;
                Counter += 1;
                AvgDuration = SumDuration / Counter;
                MostRecentAccessDateTime = DateTime.Now;
            }
        }
        /// <summary>
        /// Stores the length for later calls as well, so a configuration change takes effect with
        /// the next analyzed file.
        /// </summary>
        internal void AddMsg(string msg, int queueLength)
        {
            QueueLength = queueLength;
            AddMsg(msg);
        }
        internal void AddMsg(string msg)
        {
            // Each message is prefixed with a local timestamp followed by a space.
            this.MsgQueue.Enqueue(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss ") + msg);
            string dump;
            // Removes at most one oldest entry per call, so a full queue replaces its oldest
            // message with each new one.
            if (this.MsgQueue.Count > this.QueueLength)
            {
                this.MsgQueue.TryDequeue(out dump);
            }
        }
    }
}
