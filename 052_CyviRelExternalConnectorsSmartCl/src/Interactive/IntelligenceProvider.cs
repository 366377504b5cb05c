/*
 * Produces metadata suggestions for vault objects by sending each file's plain text to a remote
 * classifier service and filtering the labels it returns. The constructor reads configuration,
 * builds the not-recommended label set and starts a background health check; that check is the
 * first await of a lazily built client, which chooses gRPC or HTTPS and sets the useGrpc flag.
 * ExtractMetadata then handles each file in the request. It sends text directly over gRPC, or
 * writes it to a temp file for HTTPS, calls one of the two ClassifyAsync overloads and turns
 * labels above the confidence threshold into suggestions. Analytics events and dashboard duration
 * figures are recorded along the way. Dispose cancels the shared token source and disposes the
 * client if it was created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.AIVaultAppFramework.Analytics;
using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.ExternalConnectors.SmartClassifier.Analytics;
using CyviRel.ExternalConnectors.SmartClassifier.Helpers;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Common;
using CyviRel.Extensibility.Common.Exceptions;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.ServerBackends.ClassifierClient;
using CyviRel.ServerBackends.Common.Grpc;
using CyviRel.ServerBackends.Common.Http;
using HttpClientConfiguration = CyviRel.ServerBackends.Client.Http.HttpClientConfiguration;
using CyviRel.ServerBackends.Common.Utils;
using CyviRel.SmartClassifier.Analytics;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json.Linq;

namespace CyviRel.ExternalConnectors.SmartClassifier.Interactive
{
    /// <summary>
    /// Derives from MarshalByRefObject so the host can call it across application domain
    /// boundaries; one instance serves one configured service instance, named by Name.
    /// </summary>
    public class IntelligenceProvider : MarshalByRefObject, IDashboardEnabledIntelligenceProvider
    {
        /// <summary>
        /// Full configuration for this instance; it may be null, in which case CanExtractMetadata
        /// is false and the constructor's logging uses null propagation.
        /// </summary>
        private IntelligenceServiceConfiguration<Configuration> structureConfig;
        /// <summary>
        /// Owning service, told through NotifyProviderDisposed when this provider is disposed.
        /// </summary>
        private IntelligenceService parentService;
        // Indicates we are disposed.
        private bool disposed = false;
        /// <summary>
        /// Linked to the application's stop token, so either an application stop or Dispose cancels
        /// the health check, network check and classifier calls that take this token.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Deferred creation of the classifier client; the health check started by the constructor
        /// is normally the first to await it, and Dispose only disposes the client when
        /// IsValueCreated is true.
        /// </summary>
        internal AsyncLazy<IClassifierService> classifierServiceLazy;
        /// <summary>
        /// Assigned inside InitializeClassifierServiceAsync, so it keeps its default of false until
        /// the lazy client factory has run; ExtractMetadata reads it to choose between the
        /// temp-file and in-memory paths.
        /// </summary>
        private bool useGrpc;
        /// <summary>
        /// Sends telemetry events for requests, failures and included or discarded suggestions;
        /// created at the end of the constructor.
        /// </summary>
        private AnalyticsService analyticsService;
        /// <summary>
        /// Logger scoped to the instance name; every use is null-conditional, so a null logger only
        /// suppresses output.
        /// </summary>
        private SolviVio.Configuration.Logging.ILogger logger;
        //list of class labels that should not be included for recommendation
        private HashSet<string> notRecommendedClassLabels = new HashSet<string>();

        // Constructor
        public IntelligenceProvider(
            IntelligenceService parentService,
            string instanceName,
            IntelligenceServiceConfiguration<Configuration> structureConfig,
            bool hasConfigurationErrors, Application application)
        {
            // The application supplies feature flags, the vault context for the vault GUID and the
            // stop token used below.
            IntelligenceServiceApplication = application;
            this.parentService = parentService;
            this.Name = instanceName;
            // The logger is created before any other work so that later constructor steps and the
            // background health check can log under this instance's name.
            logger = InstanceLoggerFactory.CreateLogger<IntelligenceProvider>(this.Name);
            this.structureConfig = structureConfig;
            // When no configuration is supplied, the provider cannot extract metadata. The logging
            // below tolerates a missing configuration.
            if (!(this.structureConfig is null))
            {
                // Extraction needs both an enabled declaration and a configuration that loaded
                // without errors; for example, Enabled true with hasConfigurationErrors true gives
                // false.
                this.CanExtractMetadata = this.structureConfig.Declaration.Enabled && !hasConfigurationErrors;
            }
            else
            {
                this.CanExtractMetadata = false;
            }
            // Dashboard data is created per instance and updated by ExtractMetadata with the
            // duration of each classified file.
            ClassifierDashboardData = new ClassifierServiceDashboardData(Name);
            // The linked source lets Dispose cancel this provider's work without cancelling the
            // application token itself.
            cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(application.StopToken);

            // The factory only runs when the lazy value is first awaited, so no network traffic
            // happens at this line.
            classifierServiceLazy = new AsyncLazy<IClassifierService>(async () =>
            {
                // Initialization picks the protocol, builds the client and runs a network check,
                // so the first awaiter waits for all of these steps.
                return await InitializeClassifierServiceAsync();
            });
            // initiate health check only
            _ = Task.Run(PerformHealthCheckAsync, cancellationTokenSource.Token);

            //Print in logger parameters
            string info = "MPF: " + "Suggestion threshold: " +
                                this.structureConfig?.CustomConfiguration?.SuggestionThreshold + ", classification timeout: " +
                                (this.structureConfig?.Declaration?.TimeoutInSeconds) * 1000 + " ms.";
            // With a threshold of 0.8 and TimeoutInSeconds of 30, the line reads "MPF: Suggestion
            // threshold: 0.8, classification timeout: 30000 ms."; a missing configuration leaves
            // both values empty.
            logger?.Info($"{info}");

            // List of values that should not suggested
            notRecommendedClassLabels.Clear();
            // The set is filled only when the setting is non-empty; otherwise every label counts
            // as recommended.
            if (!string.IsNullOrEmpty(structureConfig?.CustomConfiguration?.ClassesNotRecommended))
            {
                // Semicolon-separated labels with empty entries dropped; for example
                // "Draft;;Memo;" yields the set {Draft, Memo}. Matching is exact and
                // case-sensitive under the default HashSet comparer.
                notRecommendedClassLabels.UnionWith(CustomConfiguration.ClassesNotRecommended
                    .Split(new char[] {';'})
                    .Where(x => x.Length > 0));
            }

            //Print in logger parameters
            logger?.Info($"Instance name: {Name}");
            // Analytics is created after this message, so the health check task started above
            // never uses analyticsService.
            logger?.Info($"Initialized Classifier metadata provider.");

            // initialize the analytics service
            analyticsService = new AnalyticsService(instanceName, application.ApplicationContext);
        }
        
        /// <summary>
        /// Runs once through the lazy wrapper and returns either a gRPC or an HTTPS client; the
        /// protocol choice is stored in useGrpc as a side effect.
        /// </summary>
        private async Task<IClassifierService> InitializeClassifierServiceAsync()
        {
            //Prepare the headers.
            var headers = new Dictionary<string, string>() {
                { "MF-Server-Version", Application.ServerVersion },
                { "MF-Vault-App-Version", Application.VaultAppVersion }
            };
            //Initialise the client.
            var gRpcFlag = IntelligenceServiceApplication.FlaggedFeatures.IsEnabled(FlaggedFeatures.SmartClassifiergRPC);
            // Probes the configured endpoint and port to see whether gRPC is served there; this
            // await happens before any client exists.
            var isGrpcEnabled = await AbstractGrpcClient.IsGrpcEnabledAsync(structureConfig.CustomConfiguration.EndPoint,CustomConfiguration.Port);
            // gRPC is used only when the feature flag is on and the endpoint answers the probe;
            // either condition alone falls back to HTTPS.
            useGrpc = gRpcFlag && isGrpcEnabled;
            IClassifierService classifierClient;
            if (useGrpc)
            {
                // The gRPC client gets the raw endpoint and an explicit port, while the HTTPS
                // client gets an endpoint resolved by Indexer.Utilities and no port.
                classifierClient = new ClassifierGrpcClient(
                    host: CustomConfiguration.EndPoint,
                    vaultGuid: IntelligenceServiceApplication.ApplicationContext.PermanentVault.GetGUID(),
                    clientId: Application.clientId,
                    clientSecret: Application.clientSecret,
                    apiKey: CustomConfiguration.ApiKey,
                    requestHeaders: headers,
                    port: CustomConfiguration.Port);
                logger?.Info($"Using gRPC client.");
            }
            else
            {
                // Timeout is converted from the declaration's seconds; 30 becomes a 30-second
                // TimeSpan. The gRPC path instead applies the timeout per call through a
                // cancellation token.
                var httpClientConfiguration = new HttpClientConfiguration
                {
                    Endpoint = Indexer.Utilities.ResolveClassifierEndpoint(CustomConfiguration.EndPoint),
                    VaultGuid = IntelligenceServiceApplication.ApplicationContext.PermanentVault.GetGUID(),
                    ClientId = Application.clientId,
                    ClientSecret = Application.clientSecret,
                    ApiKey = CustomConfiguration.ApiKey,
                    Timeout = TimeSpan.FromSeconds(Configuration.Declaration.TimeoutInSeconds),
                    RequestHeaders = headers
                };
                classifierClient = new ClassifierClient(httpClientConfiguration);
                logger?.Info($"Using HTTPS client.");
            }

            // Logged once the client object exists; reachability is only tested by the network
            // check that follows.
            logger?.Info($"Initialized M-Files Classifier service.");
            // Only clients that implement IRemoteClient run the network diagnostic; others are
            // returned without a check.
            if (classifierClient is IRemoteClient)
            {
                // The diagnostic results are only logged; a failing check does not stop the client
                // from being returned and used.
                DisplayNetworkErrors(await ((classifierClient as IRemoteClient).NetworkCheckAsync(cancellationTokenSource.Token)));
            }
            return classifierClient;
        }
        
        /// <summary>
        /// Extracts suggested metadata from the given input file.
        /// </summary>
        /// <param name="operationContext">The transaction vault that we are going to make our data updates in.</param>
        /// <param name="request">Specifies the object and specific file to analyze.</param>
        /// <returns></returns>
        public MetadataResult ExtractMetadata(IOperationContext operationContext, MetadataRequest request)
        {
            // Calls after Dispose fail at once, before any configuration or network access.
            if (disposed)
                throw new ApplicationException("Provider is no longer valid.");

            // One result is shared by all files in the request: suggestions from every file
            // accumulate in it, and any file can set Cacheable.
            var result = new MetadataResult();

            // When extraction is unavailable, a failure event is sent with the vault name and GUID
            // as the reason, then the same reason is appended to the exception message thrown to
            // the caller.
            if (!CanExtractMetadata)
            {
                var reason = "Please use the M-Files Admin tool to review and correct the configuration in the vault "
                + this.parentService.ApplicationContext.PermanentVault.Name + " ("
                + this.parentService.ApplicationContext.PermanentVault.GetGUID() + "). "
                + "Note that configuration issues may also result from changes in the vault metadata structure.";

                analyticsService.CreateEvent(AnalyticsEvents.ClassifyFailure, operationContext)
                    .WithProperty(AnalyticsProperties.FailureReason, reason)
                    .Send();

                throw new ApplicationException("Metadata could not be automatically extracted."
                                               + " The M-Files Smart Classifier intelligence service is disabled or has an invalid configuration."
                                               + reason);
            }

            // Defaults
            double suggestthreshold = 0.75;

            // Update the default value.
            if (CustomConfiguration.SuggestionThreshold != 0.0)
                suggestthreshold = CustomConfiguration.SuggestionThreshold;

            // Process each file.
            foreach (var fileContents in request.FileContents)
            {
                // Builds a log scope label from the target object: a managed object gives for
                // example "[Type: 0, ID: 15]", an external one gives its repository name and
                // object ID, and a missing target gives null.
                string targetObjectIdentifier = request.TargetObject is not null ?
                (request.TargetObject.ObjID.IsManaged() ? $"[Type: {request.TargetObject.ObjID.Type}, ID: {request.TargetObject.ID}]" : $"[External Repo Name: {request.TargetObject.ObjID.ExternalRepositoryName}, External Repo ID: {request.TargetObject.ObjID.ExternalRepositoryObjectID}]") : null;
                // Everything logged for this file, including the nested ClassifyAsync scope, is
                // tagged with the object label; an empty string is used when there is no target
                // object.
                using (var loggingContext = logger?.BeginLoggingContext($"{targetObjectIdentifier ?? ""}"))
                {
                    // This outer try catches failures in metadata lookup and temp-file handling;
                    // classification failures are caught separately by the inner try.
                    try
                    {
                        // Times the whole per-file run; files that are skipped for empty text or
                        // that return early never reach the dashboard update.
                        var stopwatch = Stopwatch.StartNew();

                        //Check the existing class Name
                        string existingClassName = string.Empty;
                        // fileInfo becomes the file name sent on the gRPC path, so it is built
                        // from whatever naming data is available.
                        string fileInfo = string.Empty;

                        // New files without a target object use the original path; with an empty
                        // path and extension "pdf", fileInfo becomes "pdf file".
                        if (request.TargetObject == null)
                        {
                            var originalPathInformation =
                                Extensibility.Framework.IntelligenceServices.Utilities.OriginalFilePathInformation
                                    .GetOriginalPathInformation(request, fileContents);
                            fileInfo = string.IsNullOrEmpty(originalPathInformation.FilePathWithFilename)
                                ? originalPathInformation.FileExtension + " file"
                                : originalPathInformation.FilePathWithFilename;
                        }
                        else
                        {
                            // Looks up the object's class in the existing metadata so that the
                            // class's name property can be found.
                            var classPv = request.ExistingMetadata.SearchForPropertyEx((int) MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, true);
                            // Without a class value the name cannot be resolved, so only the
                            // extension is used, and existingClassName stays empty.
                            if (classPv == null || classPv.TypedValue.IsNULL())
                            {
                                loggingContext?.Warn($"Could not determine existing class property, using extension only.");
                                fileInfo = fileContents.Extension + " file";
                            }
                            else
                            {
                                // Resolves the class from the lookup item so its NamePropertyDef
                                // says which property holds the title.
                                var objectClass =
                                    operationContext.TransactionVault.ClassOperations.GetObjectClass(classPv
                                        .TypedValue.GetValueAsLookup().Item);
                                var namePropertyValue = request.ExistingMetadata.SearchForPropertyEx(objectClass.NamePropertyDef, true);
                                // Despite its name this holds the object's title and extension,
                                // for example "[Name or title]: Invoice 12, [Extension]: pdf", and
                                // it is only used in the skip message below.
                                existingClassName = @"[Name or title]: " + namePropertyValue.GetValueAsUnlocalizedText()
                                                                         + @", [Extension]: " + fileContents.Extension;
                                // For a title "Invoice 12" and extension "pdf" this gives "Invoice
                                // 12.pdf file".
                                fileInfo = namePropertyValue.GetValueAsUnlocalizedText() + @"."
                                           + fileContents.Extension + " file";
                            }
                        }

                        targetObjectIdentifier = targetObjectIdentifier ?? $"[{fileInfo}]";

                        // Content that is empty or whitespace-only is never sent. The result is
                        // marked cacheable so the same content is not retried. Processing then
                        // moves on to any remaining files in the request.
                        if (string.IsNullOrWhiteSpace(fileContents.GetAsText(Int32.MaxValue)))
                        {
                            loggingContext?.Info($"Skipped classifying {existingClassName} because it has no plain text content.");
                            result.Cacheable = true;
                            continue;
                        }

                        string filePath = null;
                        // Only the HTTPS client reads from a file path, so only that path writes
                        // the text to a temp file; the gRPC call receives the text in memory.
                        if (!useGrpc)
                        {
                            try
                            {
                                // A random name under the system temp folder, deleted first if a
                                // file already exists at that path. A failure here ends the whole
                                // request, including any remaining files, with Cacheable false.
                                filePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                                if (File.Exists(filePath))
                                {
                                    File.Delete(filePath);
                                }
                            }
                            catch (Exception ex)
                            {
                                loggingContext?.Warn(ex, $"Failed to delete temp file");
                                result.Cacheable = false;
                                return result;
                            }
                            try
                            {
                                // Make sure you are writing to the temp file as utf-8
                                File.WriteAllText(filePath, fileContents.GetAsText(Int32.MaxValue));
                            }
                            catch (Exception ex)
                            {
                                loggingContext?.Warn(ex, $"Failed to write to temp file");
                                // A write failure also returns at once, so remaining files are not
                                // processed; the finally block below is not reached for this file.
                                return result;
                            }
                        }

                        // Both branches below block on the async calls with
                        // GetAwaiter().GetResult(), because ExtractMetadata itself is synchronous.
                        loggingContext?.Info($"Classification started.");
                        MultinomialClassificationResult response = null;

                        try
                        {
                            if (useGrpc)
                            {
                                // The gRPC overload gets the derived file name, the extension
                                // "txt" because plain text is sent, and the timeout in
                                // milliseconds; 30 seconds becomes 30000.
                                response = ClassifyAsync(fileInfo, "txt", fileContents.GetAsText(Int32.MaxValue),
                                    (int)structureConfig.Declaration.TimeoutInSeconds * 1000, "en-US", operationContext, loggingContext).GetAwaiter().GetResult();
                            }
                            else
                            {
                                // The HTTPS overload gets the temp file path; its timeout argument
                                // is passed on to the client, and the HTTP client also carries its
                                // own configured timeout.
                                response = ClassifyAsync(filePath,
                                    (int)structureConfig.Declaration.TimeoutInSeconds * 1000, "en-US", operationContext, loggingContext).GetAwaiter().GetResult();
                            }
                            // Server error labels make the result non-cacheable so the file is
                            // classified again later; any classifications that came back are still
                            // processed below.
                            if (response.errorLabels.Count > 0)
                            {
                                //there's some error on the server, so repeat the analysis at some other time
                                //when the service isn't down
                                result.Cacheable = false;
                            }

                            // Collects one log line per label, both included and discarded, and
                            // they are written to the log after the loop.
                            var resultString = new List<string>();
                            // the result of ClassifyAsync contains all classes that were requested for analysis
                            // all suggestions below some threshold are filtered out
                            foreach (var term in response.ModelClassifications.Keys)
                            {
                                // Filtering each class based on project ID
                                if (FilterTerm != null)
                                {
                                    // if it is not equal, filter it out, otherwise do nothing
                                    if (term != FilterTerm)
                                        continue;
                                }

                                // Only terms that the declaration lists as suggestions can produce
                                // suggestions; other returned terms are logged at trace level and
                                // ignored.
                                IEnumerable<string> vocabulariesToSuggest = Configuration.Declaration.Suggestions.Select(x => x.Term);
                                if (!vocabulariesToSuggest.Contains(term))
                                {
                                    //skip suggestion because only tags were analysed
                                    loggingContext?.Trace($"Skipping suggestion for unconfigured term {term}.");
                                    continue;
                                }

                                // Each term maps to a list of labels with confidences, and every
                                // label is judged on its own.
                                foreach (var modelResult in response.ModelClassifications[term])
                                {
                                    // A label that deserializes into a vault reference becomes an
                                    // object suggestion; otherwise the raw label text is used as a
                                    // text suggestion.
                                    var isDeserialized = ClassificationLabelSerializer.TryDeserialize(modelResult.ClassLabel, true,
                                        operationContext.TransactionVault, loggingContext, out ClassificationLabel vaultReference);

                                    //recommended
                                    var isClassLabelRecommended =
                                        !notRecommendedClassLabels.Contains(isDeserialized ? vaultReference.Label : modelResult.ClassLabel);
                                    // Writes the decision back onto the response object, and the
                                    // threshold check below reads it from there.
                                    modelResult.Recommended = isClassLabelRecommended;

                                    //2nd parameter is included as it might be useful for logging
                                    var resultLine = term + " = " + (isDeserialized ? vaultReference.ToString() : modelResult.ClassLabel) +
                                        ", Confidence = " + (Convert.ToString(Math.Round(modelResult.Confidence, 3))) +
                                        ", Recommended = " + Convert.ToString(modelResult.Recommended);

                                    // A value-list item ID of 0 bypasses the threshold. With the
                                    // default 0.75, a recommended label at 0.74 is discarded while
                                    // one at 0.75 is included. A configured threshold of 0.0
                                    // leaves the default in place. When vaultReference is null,
                                    // the ID comparison is false.
                                    const int noneOption = 0;
                                    //is threshold fullfilled and option can be recommended
                                    if (modelResult.Recommended && (modelResult.Confidence >= suggestthreshold || vaultReference?.ValueListItemId == noneOption))
                                    {
                                        // Recommended labels meeting the threshold become
                                        // suggestions of one of two kinds, and each one sends a
                                        // SuggestionIncluded event.
                                        if (isDeserialized)
                                        {
                                            var sourceObjVer = new ObjIDClass
                                            {
                                                Type = vaultReference.ValueListId,
                                                ID = vaultReference.ValueListItemId
                                            };

                                            // The value list ID becomes the object type and the
                                            // item ID becomes the object ID of the suggested
                                            // reference.
                                            result.Suggestions.Add(new VaultReferenceMetadataSuggestion(term, sourceObjVer, modelResult.Confidence));
                                        }
                                        else
                                        {
                                            result.Suggestions.Add(new TextValueMetadataSuggestion(
                                                term, modelResult.ClassLabel, modelResult.Confidence));
                                        }

                                        // Language detection is passed as a delegate, so the text
                                        // is only analysed when the event builder evaluates that
                                        // property.
                                        analyticsService.CreateEvent(AnalyticsEvents.SuggestionIncluded, operationContext)
                                            .WithProperty(AnalyticsProperties.Language, () => DetectLanguage(fileContents))
                                            .WithProperty(AnalyticsProperties.Extension, fileContents.Extension)
                                            .WithMetric(AnalyticsMetrics.Confidence, modelResult.Confidence)
                                            .Send();

                                        resultString.Add(resultLine);
                                        // Skips the discard branch so that an included label is
                                        // never reported as discarded as well.
                                        continue;
                                    }

                                    //Remaining 2 types suggested all in recommended = false category
                                    resultLine += isClassLabelRecommended
                                        ? ", Not suggested due low confidence"
                                        : ", Not included for suggestion because it is configured to be ignored";

                                    // The label was either recommended but below threshold or
                                    // listed as not recommended, and the log line appended above
                                    // says which.
                                    analyticsService.CreateEvent(AnalyticsEvents.SuggestionDiscarded, operationContext)
                                        .WithProperty(AnalyticsProperties.Language, () => DetectLanguage(fileContents))
                                        .WithProperty(AnalyticsProperties.Extension, fileContents.Extension)
                                        .WithMetric(AnalyticsMetrics.Confidence, modelResult.Confidence)
                                        .Send();

                                    resultString.Add(resultLine);
                                }
                            }

                            // The count includes discarded labels as well as included ones, since
                            // both add a line to resultString.
                            loggingContext?.Info($"Got {resultString.Count} recommended classifications.");
                            if (resultString.Count > 0)
                            {
                                for (int numberOfResults = 0; numberOfResults < resultString.Count; numberOfResults++)
                                {
                                    loggingContext?.Info($"{numberOfResults + 1} of {resultString.Count}: {resultString[numberOfResults]}.");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            //if there was some exception in the analysis, repeat it at some other time by disabling cache
                            result.Cacheable = false;

                            // Any exception from either classify call or from processing its
                            // result makes the result non-cacheable; the error is logged and the
                            // loop goes on to the next file.
                            string prefix = $"Error: Something went wrong while requesting and processing Smart classification. (Perhaps " +
                                $"processing the request simply took too long, or there are no free Smart processing " +
                                $"services (our task was queued), or the endpoint is simply inaccessible?) ";
                            loggingContext?.Error(ex, $"{prefix}");
                        }
                        finally
                        {
                            // During exception still we are cleaning up the file.
                            try
                            {
                                // Runs on success and failure alike; filePath is null on the gRPC
                                // path, so there is nothing to delete there.
                                if (filePath != null)
                                    File.Delete(filePath);
                            }
                            catch
                            {
                                // A failed delete only logs a warning and does not affect the
                                // result.
                                loggingContext?.Warn($"Failed to delete temp file, will be cleaned up by the provider host");
                            }
                        }


                        //Timer for calssification procedure END
                        stopwatch.Stop();
                        // Converts milliseconds to seconds for the dashboard average, for example
                        // 2350 ms becomes 2.35.
                        ClassifierDashboardData.UpdateAvgDuration((1.0 * stopwatch.ElapsedMilliseconds) / 1000);
                    }

                    catch (Exception ex)
                    {
                        // Errors outside the classification call also make the result
                        // non-cacheable, and they skip the dashboard duration update.
                        result.Cacheable = false;
                        // COM failures stop processing of all remaining files and are logged only
                        // at debug level; any other exception is logged as an error and the loop
                        // continues with the next file.
                        if (ex is InvalidComObjectException || ex is MFilesComException)
                        {
                            loggingContext?.Debug(ex, $"COM exception");
                            break;
                        }
                        else
                        {
                            loggingContext?.Error(ex, $"General error");
                        }
                    }
                }
            }

            // Returns whatever suggestions were collected, even when some files failed.
            return result;
        }

        /// <summary>
        /// detect the language of the textual content
        /// </summary>
        /// <param name="fileContents"></param>
        /// <returns></returns>
        private string DetectLanguage(IFileContentSource fileContents)
        {
            try
            {
                // Any exception from detection is turned into "Unknown", so an analytics event is
                // still sent when the language cannot be found.
                return fileContents.DetectLanguage().Language;
            }
            catch (Exception _)
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Calling the classification API with a timeout
        /// </summary>
        /// <param name="filename">full path to the file that is to be classified</param>
        /// <param name="timeLimit">timeout parameter</param>
        /// <param name="language">language parameter</param>
        /// <returns></returns>
        private async Task<MultinomialClassificationResult> ClassifyAsync(
            string filename, int timeLimit, string language, IOperationContext operationContext, ILoggingContext parentLoggingContext)
        {
            // A fresh response is created first so the catch block always has an object to add the
            // error label to.
            var response = new MultinomialClassificationResult();

            var stopwatch = Stopwatch.StartNew();
            using (var loggingContext = logger?.BeginLoggingContext(parentLoggingContext, $"[ClassifyAsync]"))
            {
                try
                {
                    // The first awaiter starts client creation; if creation fails, the exception
                    // is caught below and turned into an error label instead of being thrown.
                    var classifierClient = await classifierServiceLazy;
                    analyticsService.CreateEvent(AnalyticsEvents.ClassifyRequest, operationContext)
                        .WithProperty(AnalyticsProperties.CommunicationProtocol,
                            AIAnalyticsProperties.CommunicationProtocols.Http)
                        .WithProperty(AnalyticsProperties.Language, language)
                        .Send();

                    // Restarted after awaiting the client and sending the request event, so
                    // reported durations cover only the service call.
                    stopwatch.Restart();
                    loggingContext?.Trace($"Calling classifier service.");
                    response = await classifierClient.ClassifyAsync(
                        filename,
                        timeLimit,
                        language,
                        cancellationTokenSource.Token);

                    // The null-conditional check treats a null error list the same as an empty
                    // one.
                    if (response.errorLabels?.Any() is true)
                    {
                        analyticsService.CreateEvent(AnalyticsEvents.ClassifyFailure, operationContext)
                            .WithProperty(AnalyticsProperties.CommunicationProtocol,
                                AIAnalyticsProperties.CommunicationProtocols.Http)
                            // merges all error labels into one string
                            .WithProperty(AnalyticsProperties.FailureReason, () => string.Join(",", response.errorLabels))
                            .WithDuration(stopwatch.ElapsedMilliseconds)
                            .Send();

                        foreach (var error in response.errorLabels)
                            loggingContext?.Error($"Error: {error}");

                        // Returns early with the error labels, so no success event is sent and the
                        // caller marks the result non-cacheable.
                        return response;
                    }

                    loggingContext?.Trace($"Classifier service called successfully.");
                    var eventBuilder = analyticsService.CreateEvent(AnalyticsEvents.ClassifySuccess, operationContext)
                        .WithProperty(AnalyticsProperties.CommunicationProtocol,
                            AIAnalyticsProperties.CommunicationProtocols.Http)
                        .WithDuration(stopwatch.ElapsedMilliseconds);

                    // The metrics are delegates, evaluated only when the event is built; the
                    // minimum, maximum and average are added only when at least one term is
                    // present.
                    if (response.ModelClassifications is not null)
                    {
                        eventBuilder.WithMetric(AnalyticsMetrics.SuggestionCount,
                                () => response.ModelClassifications.Count);
                        if (response.ModelClassifications.Any())
                        {
                            eventBuilder.WithMetric(AnalyticsMetrics.MaxConfidence,
                                    () => response.ModelClassifications.Values
                                        .SelectMany(list => list)
                                        .Max(result => result.Confidence))
                                .WithMetric(AnalyticsMetrics.MinConfidence,
                                    () => response.ModelClassifications.Values
                                        .SelectMany(list => list)
                                        .Min(result => result.Confidence))
                                .WithMetric(AnalyticsMetrics.AvgConfidence,
                                    () => response.ModelClassifications.Values
                                        .SelectMany(list => list)
                                        .Average(result => result.Confidence));
                        }
                    }
                    else
                    {
                        // A null classification map is reported as zero suggestions rather than
                        // leaving the metric unset.
                        eventBuilder.WithMetric(AnalyticsMetrics.SuggestionCount, 0);
                    }

                    eventBuilder.Send();
                }
                catch (Exception ex)
                {
                    // Any failure becomes an error label in the returned response, so the caller's
                    // errorLabels check makes the result non-cacheable without the exception
                    // reaching it.
                    var reason = "Unable to classify or process the results";
                    loggingContext?.Error(ex, $"{reason}");
                    response.errorLabels.Add(reason);
                    analyticsService.CreateEvent(AnalyticsEvents.ClassifyFailure, operationContext)
                        .WithProperty(AnalyticsProperties.CommunicationProtocol,
                            AIAnalyticsProperties.CommunicationProtocols.Http)
                        .WithDuration(stopwatch.ElapsedMilliseconds)
                        .WithProperty(AnalyticsProperties.FailureReason, ex.Message)
                        .Send();
                }
            }

            return response;
        }

        /// <summary>
        /// Calling the classification API with the text content and a timeout
        /// </summary>
        /// <param name="filename">name of the file that is to be classified</param>
        /// <param name="extension">extension of the content</param>
        /// <param name="content">text content that is to be classified</param>
        /// <param name="timeLimit">timeout parameter</param>
        /// <param name="language">language parameter</param>
        /// <returns></returns>
        private async Task<MultinomialClassificationResult> ClassifyAsync(
            string filename, string extension, string content, int timeLimit, string language, IOperationContext operationContext, ILoggingContext parentLoggingContext)
        {
            // Unlike the HTTPS overload, the client is awaited outside the try, so a failed client
            // creation is thrown to ExtractMetadata and handled by its catch.
            var classifierClient = await classifierServiceLazy;
            var response = new MultinomialClassificationResult();
            // The linked source is cancelled either by the provider's own token (Dispose or
            // application stop) or by the timeout set next.
            var timeoutTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            // timeLimit is in milliseconds; 30000 cancels the call after 30 seconds.
            timeoutTokenSource.CancelAfter(timeLimit);

            var stopwatch = Stopwatch.StartNew();
            using (var loggingContext = logger?.BeginLoggingContext(parentLoggingContext, $"[ClassifyAsync]"))
            {
                try
                {
                    analyticsService.CreateEvent(AnalyticsEvents.ClassifyRequest, operationContext)
                        .WithProperty(AnalyticsProperties.CommunicationProtocol,
                            AIAnalyticsProperties.CommunicationProtocols.Grpc)
                        .WithProperty(AnalyticsProperties.Language, language)
                        .WithProperty(AnalyticsProperties.Extension, extension)
                        .Send();

                    stopwatch.Restart();
                    loggingContext?.Trace($"Calling classifier service.");

                    response = await classifierClient.ClassifyAsync(
                        filename,
                        extension,
                        content,
                        language,
                        timeoutTokenSource.Token);

                    // Same handling as the HTTPS overload, but the events report the gRPC protocol
                    // and the request event also carries the extension.
                    if (response.errorLabels?.Any() is true)
                    {
                        analyticsService.CreateEvent(AnalyticsEvents.ClassifyFailure, operationContext)
                            .WithProperty(AnalyticsProperties.CommunicationProtocol,
                                AIAnalyticsProperties.CommunicationProtocols.Grpc)
                            // merges all error labels into one string
                            .WithProperty(AnalyticsProperties.FailureReason, () => string.Join(",", response.errorLabels))
                            .WithDuration(stopwatch.ElapsedMilliseconds)
                            .Send();

                        foreach (var error in response.errorLabels)
                            loggingContext?.Error($"Error: {error}");

                        return response;
                    }

                    loggingContext?.Trace($"Classifier service called successfully.");
                    var eventBuilder = analyticsService.CreateEvent(AnalyticsEvents.ClassifySuccess, operationContext)
                        .WithProperty(AnalyticsProperties.CommunicationProtocol,
                            AIAnalyticsProperties.CommunicationProtocols.Grpc)
                        .WithDuration(stopwatch.ElapsedMilliseconds);

                    if (response.ModelClassifications is not null)
                    {
                        eventBuilder.WithMetric(AnalyticsMetrics.SuggestionCount,
                            () => response.ModelClassifications.Count);
                        if (response.ModelClassifications.Any())
                        {
                            eventBuilder.WithMetric(AnalyticsMetrics.MaxConfidence,
                                () => response.ModelClassifications.Values
                                    .SelectMany(list => list)
                                    .Max(result => result.Confidence))
                                .WithMetric(AnalyticsMetrics.MinConfidence,
                                () => response.ModelClassifications.Values
                                    .SelectMany(list => list)
                                    .Min(result => result.Confidence))
                                .WithMetric(AnalyticsMetrics.AvgConfidence,
                                () => response.ModelClassifications.Values
                                    .SelectMany(list => list)
                                    .Average(result => result.Confidence));
                        }
                    }
                    else
                    {
                        eventBuilder.WithMetric(AnalyticsMetrics.SuggestionCount, 0);
                    }

                    eventBuilder.Send();
                }
                catch (Exception ex)
                {
                    var reason = "Unable to classify or process the results";
                    loggingContext?.Error(ex, $"{reason}");
                    response.errorLabels.Add(reason);
                    // On failure the linked timeout source is cancelled if it has not been
                    // already, then disposed, before the failure event is sent.
                    if (!timeoutTokenSource.IsCancellationRequested)
                        timeoutTokenSource.Cancel();
                    timeoutTokenSource.Dispose();
                    analyticsService.CreateEvent(AnalyticsEvents.ClassifyFailure, operationContext)
                        .WithProperty(AnalyticsProperties.CommunicationProtocol,
                            AIAnalyticsProperties.CommunicationProtocols.Grpc)
                        .WithDuration(stopwatch.ElapsedMilliseconds)
                        .WithProperty(AnalyticsProperties.FailureReason, ex.Message)
                        .Send();
                }
            }

            return response;
        }

        /// <summary>
        /// Performs a health chevk if the service is reachable on the classifier endpoint
        /// </summary>
        /// <returns></returns>
        private async Task PerformHealthCheckAsync()
        {
            // display health check result message
            var isServiceAvailable = (await (await classifierServiceLazy).HealthCheckAsync(cancellationTokenSource.Token)).Item1;
            // Item1 of the health check tuple is the availability flag; an unavailable service is
            // only logged, and the provider keeps running.
            if (!isServiceAvailable)
            {
                string result = $"We couldn't connect to the Classification Service, please review your configuration. ";
                logger?.Error($"{result}");
            }
        }

        /// <summary>
        /// Displays network error messages.
        /// </summary>
        /// <param name="result"></param>
        private void DisplayNetworkErrors(CyviRel.ServerBackends.Common.Utils.NetworkTestResults result) 
        {
            // A system error means the other checks carry no useful data, so only that error is
            // logged.
            if (!string.IsNullOrEmpty(result.SystemError))
            {
                logger?.Error($"Classifier Health Status: {result.SystemError}");
                return;
            }

            var message = new StringBuilder();
            message.AppendLine("Classifier Health Status:");
            // When the test request failed, the ping status is shown with its round-trip time
            // unless that time is 0; for example "Timeout" with 40 ms gives "Internet Ping:
            // Timeout. Time: 40 ms.".
            if (result.RequestStatus != "OK")
            {
                message.AppendLine("Internet Ping: " + result.PingStatus + (result.PingRoundtripTime == 0 ? "" : string.Format(". Time: {0} ms.", result.PingRoundtripTime)));
            }
            else
                message.AppendLine("Internet Ping: OK");
            // DNS and request status are always listed, whatever the ping outcome.
            message.AppendLine("M-Files Host Lookup: " + result.DnsStatus);
            message.AppendLine("M-Files Test Response: " + result.RequestStatus);

            //sets log level to Info
            var logLevel = LogLevel.Info;

            // in case all checks passed and last ping request took over 500ms, set log level to Warn
            if (result.PingStatus.Trim().ToUpper() == "OK" &&
                result.DnsStatus.Trim().ToUpper() == "OK" &&
                result.RequestStatus.Trim().ToUpper() == "OK" &&
                result.PingRoundtripTime > 500)
                logLevel = LogLevel.Warn;
            // For example, all three statuses "OK" with a 620 ms ping logs at Warn; the same
            // checks with a 120 ms ping log at Info.
            logger?.Log(logLevel, $"{message}");
        }

        /// <summary>
        /// Disposes the provider.
        /// </summary>
        public void Dispose()
        {
            // The standard dispose pattern: release managed resources, then skip finalization.
            Dispose(true);
            // Suppresses finalization because cleanup has already run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the resources used by the provider.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Makes Dispose idempotent, so a second call does nothing.
            if (disposed)
                return;

            if (disposing)
            {
                // Notifies the parent first, so it can drop this provider before its resources are
                // released.
                parentService?.NotifyProviderDisposed(this);
                // Cancelling stops the health check, network check and any in-flight classifier
                // calls that use this token.
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
                // Only a client that has actually been created is disposed; GetResult blocks until
                // its creation finishes.
                if (classifierServiceLazy.IsValueCreated)
                {
                    (classifierServiceLazy.GetAwaiter().GetResult() as IDisposable)?.Dispose();
                }
            }

            // Set last, so that ExtractMetadata rejects any later calls.
            disposed = true;
        }
        
        /// <summary>
        /// Returns the application
        /// </summary>
        internal Application IntelligenceServiceApplication { get; private set; }

        /// <summary>
        /// The provider name.
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns true if the provider can extract metadata.
        /// </summary>
        public bool CanExtractMetadata { get; }

        /// <summary>
        /// Returns the provider declaration.
        /// </summary>
        public CyviRel.Extensibility.IntelligenceServices.IntelligenceServiceDeclaration Declaration
        {
            get
            {
                // Taken from the full configuration, so it needs a non-null structureConfig.
                return Configuration.Declaration;
            }
        }

        /// <summary>
        /// Returns the classifier service dashboard information.
        /// </summary>
        public ClassifierServiceDashboardData ClassifierDashboardData { get; private set; }

        /// <summary>
        /// Returns the dashboard information.
        /// </summary>
        public CyviRel.Extensibility.Framework.IntelligenceServices.IntelligenceServiceDashboardData DashboardData
        {
            get
            {
                // Exposes the same object as ClassifierDashboardData through the base dashboard
                // type the interface expects.
                return ClassifierDashboardData;
            }
        }

        /// <summary>
        /// Returns the configuration.
        /// </summary>
        private CyviRel.Extensibility.Framework.IntelligenceServices.IntelligenceServiceConfiguration Configuration
        {
            get
            {
                // The same structureConfig instance, viewed through its base configuration type.
                return structureConfig;
            }
        }

        /// <summary>
        /// Returns the custom configuration of the provider.
        /// </summary>
        internal Configuration CustomConfiguration
        {
            get
            {
                // Shortcut to the provider-specific settings such as endpoint, port, API key and
                // threshold; it needs a non-null structureConfig.
                return structureConfig.CustomConfiguration;
            }
        }

        /// <summary>
        /// Filter term for distinguishing different projects in the same service
        /// </summary>
        public string FilterTerm { get; set; }
    }
}
