/*
 * Analyzes one vault object and returns proposed metadata. The object's file text is extracted
 * through the accessor and written to a temporary file, which is wrapped as a content source. The
 * instance's procedure instruction then runs against that source in a RuntimeEnvironment. Unless
 * told to skip, the suggestions are grouped per set-metadata batch action, filtered by each
 * suggestion's multiple-values setting and merged into one unique set. AnalyzeAsync is the public
 * entry: it times the run, records the object as analyzed in shared scenario state and returns a
 * tuple. Cached property definitions given at construction, or replaced through
 * SetCachedPropertyDefs, are handed to every RuntimeEnvironment.
 */
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.Models;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using MfOaBoolExpParser;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CyviRel.BatchProcessor.Components
{
    /// <summary>
    /// Implementation of the analysis
    /// </summary>
    public class Analyzer
    {
        /// <summary>
        /// Bound to the instance id in the constructor; every call goes through null-conditional
        /// operators, so a null logger only silences logging.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Reference to the application state container.
        /// </summary>
        private CyviRel.BatchProcessor.Components.Interfaces.IBatchProcessorApplication Application { get; }
        /// <summary>
        /// Property definitions keyed by id, passed unchanged into each RuntimeEnvironment;
        /// replacing the dictionary affects only analyses started afterwards.
        /// </summary>
        private Dictionary<int, PropertyDef> CachedPropertyDefs { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="application">Access to core application resources.</param>
        public Analyzer(Interfaces.IInstanceModel instanceModel, Interfaces.IBatchProcessorApplication application, Dictionary<int,PropertyDef> cachedPropertyDefs)
        {
            this.logger = InstanceLoggerFactory.CreateLogger<Analyzer>(instanceModel.InstanceId);
            this.Application = application;
            this.CachedPropertyDefs = cachedPropertyDefs;
        }

        /// <summary>
        /// containsPII is always false and evidence always empty here; objectAnalyzed is true
        /// whenever the local analysis returns, even if it recorded an error and produced an empty
        /// result.
        /// </summary>
        public async Task<(MetadataResult ProposedNewValues, bool containsPII, List<string> evidence, bool objectAnalyzed)> AnalyzeAsync(VaultObjectFileAccessor objectFileAccessor, IOperationContext operationContext, Interfaces.IInstanceModel instanceModel, MFilesAPI.ObjectVersionAndProperties ovap, bool skipGroupingAndFiltering, bool processEmptyFiles, ILoggingContext parentLoggingContext)
        {
            using (var loggingContext = logger?.BeginLoggingContext(parentLoggingContext, $"[Analyze]"))
            {
                try
                {
                    Stopwatch analyzerTimerDetails = Stopwatch.StartNew();

                    bool containsPII = false;
                    List<string> evidence = new List<string>();

                    ObjectFiles objectFiles = ovap.VersionData.Files;
                    long allFileBytes = 0;
                    if (objectFiles != null)
                    {
                        foreach (ObjectFile objFile in objectFiles)
                        {
                            allFileBytes += objFile.LogicalSizeEx.Size;
                        }
                    }


                    string objectInfo = ManagedObjectUtilities.ObjectInfoString(ovap);
                    loggingContext?.Info($"Accessing object {objectInfo}");

                    // Receives parentLoggingContext rather than this method's own context, so its
                    // scope is opened from the same parent.
                    var result = await this.PerformLocalAnalysisAsync(Application, operationContext, instanceModel, objectFileAccessor, ovap, skipGroupingAndFiltering, processEmptyFiles, parentLoggingContext);
                    // Set unconditionally, because PerformLocalAnalysisAsync catches its
                    // processing errors and returns an empty MetadataResult instead of throwing.
                    bool objectAnalyzed = true;

                    analyzerTimerDetails.Stop();

                    // Metrics are recorded only when this flag is set; the duration is whole
                    // milliseconds covering the whole analysis, including file extraction.
                    if (instanceModel.ConfigCanBeNull.ShowMetricLogs)
                    {
                        var metric = new Metric
                        {
                            Server = instanceModel.State.ServerGuid,
                            MetricName = $"Analyzer.AnalyzeAsync",
                            ElapsedDuration = analyzerTimerDetails.ElapsedMilliseconds
                        };
                        instanceModel.State.Metrics.AddMetric(metric);
                    }

                    // Locking the instance model serializes updates to the shared scenario state
                    // when several objects are analyzed concurrently.
                    lock (instanceModel)
                    {
                        // Requires ScenarioState to be this concrete type; the `as` cast would
                        // otherwise give null and the next line would fail.
                        var ss = instanceModel.State.ScenarioState as CyviRel.BatchProcessor.Components.State.ScenarioState;
                        ss.AddAnalyzedObject(ovap.ObjVer.ObjID);
                        ss.ObjectAnalyzedLastTime = DateTime.UtcNow;
                    }

                    string objectAnalyzedResult = $"Analyzing object completed: {objectInfo} - {result.Suggestions.Count} suggestions " +
                        $"found after grouping and multiplicity settings.";
                    loggingContext?.Info($"{objectAnalyzedResult}");

                    return (result, containsPII, evidence, objectAnalyzed);

                }
                catch (System.Threading.ThreadAbortException)
                {
                }
                catch (Exception)
                {
                    // Rethrows with the original stack trace so the caller sees where the failure
                    // happened.
                    throw;
                }
                // Reached only after the thread-abort catch; the null result with objectAnalyzed
                // false tells callers that no analysis completed.
                return (null, false, new List<string>(), false);
            }
        }

        /// <summary>
        /// Returns null when the scenario configures no parameters; otherwise the parsed values are
        /// wrapped as a single-element list. The LockObject lock guards reading the shared scenario
        /// configuration.
        /// </summary>
        private List<MfOaBoolExpParser.VariableValueList> GetParameters(MFilesAPI.ObjID objid, Interfaces.IInstanceModel instanceModel, ILoggingContext parentLoggingContext)
        {
            lock (instanceModel.LockObject)
            {
                if (instanceModel.ExecutableCustomConfigurationByScenario.ParametrizedAnalysisItem.Parameters == null)
                {
                    return null;
                }
                var result = VariableHelper.ParseParameters(instanceModel.ExecutableCustomConfigurationByScenario.ParametrizedAnalysisItem.Parameters, out var parseLog);
                if (!string.IsNullOrWhiteSpace(parseLog))
                {
                    // Parser messages are logged at Info so malformed parameter definitions are
                    // visible without trace logging.
                    parentLoggingContext.Info($"{parseLog}");
                }
                return new List<MfOaBoolExpParser.VariableValueList> { result };
            }
        }
        /// <summary>
        /// Perform the analysis locally.
        /// </summary>
        private async Task<MetadataResult> PerformLocalAnalysisAsync(CyviRel.BatchProcessor.Components.Interfaces.IBatchProcessorApplication application, IOperationContext operationContext, Interfaces.IInstanceModel instanceModel, VaultObjectFileAccessor accessor, ObjectVersionAndProperties ovap, bool skipGroupingAndFiltering, bool processEmptyFiles, ILoggingContext parentLoggingContext)
        {
            // Opened without a using block and disposed in the outer finally, so it stays alive
            // across every early return below.
            var loggingContext = logger?.BeginLoggingContext(parentLoggingContext, $"[Analyze]");
            try
            {

                var ov = ovap.ObjVer;
                var objid = ovap.ObjVer.ObjID;
                // Called outside the inner try, so a parameter failure propagates to AnalyzeAsync
                // instead of being recorded through AddError.
                List<VariableValueList> inputParameters = this.GetParameters(objid, instanceModel, loggingContext);

                string tempFile = null;
                try
                {
                    // Create the temp file to contain the extracted file content
                    Stopwatch stopWatch = Stopwatch.StartNew();
                    // GetTempFileName already creates an empty file on disk; the path is stored
                    // before the content is read, so the finally deletes it even when extraction
                    // fails.
                    tempFile = System.IO.Path.GetTempFileName();
                    string content = await accessor.GetFileContentAsync(application.ApplicationContext.PermanentVault, processEmptyFiles);
                    stopWatch.Stop();

                    if (instanceModel.ConfigCanBeNull.ShowMetricLogs)
                    {
                        var metric = new Metric
                        {
                            Server = instanceModel.State.ServerGuid,
                            MetricName = $"PerformLocalAnalysisAsync.GetFileContentAsync",
                            ElapsedDuration = stopWatch.ElapsedMilliseconds
                        };
                        instanceModel.State.Metrics.AddMetric(metric);
                    }

                    // Checked before the error flag, so an object with no extractable text returns
                    // an empty result and logs only at Debug level.
                    if (accessor.FileContentIsEmpty)
                    {
                        string emptyResult = $"No extractable text content in \"{accessor.Filename}\", skipping analysis. Enable \"Process Files With Empty Text Content\" to analyze files with no text.";
                        loggingContext?.Debug($"{emptyResult}");

                        return new MetadataResult();
                    }

                    // Turning a read error into an exception routes it to the catch block, where
                    // the accessor flag selects the file-access error message.
                    if (accessor.ErrorInReadingFileContent)
                    {
                        throw new Exception(accessor.ErrorMessage);
                    }

                    // ASCII encodes each character as one byte, so this is the character count;
                    // for example, "héllo" reports 5 bytes.
                    string contextBytes = $"{Encoding.ASCII.GetByteCount(content)} " + "bytes of " + "content to be analyzed";
                    loggingContext?.Trace($"{contextBytes}");

                    stopWatch = Stopwatch.StartNew();
                    // false overwrites the temp file; disposing the writer flushes the content
                    // before the content source is built from the path.
                    using (StreamWriter writer = new StreamWriter(tempFile, false))
                    {
                        await writer.WriteAsync(content);
                    }

                    // The collection holds a single wrapper around the temp file, together with
                    // server access and the accessor for file details.
                    FileContentSourceCollection sources = new FileContentSourceCollection()        // Create a content source, a managed object wrapper for the temporary file, for use by the analyzer.
                                                {
                                                    new FileContentSourceWrapper(this.Application.ApplicationContext.ServerAccess, accessor, tempFile)
                                                };
                    stopWatch.Stop();

                    if (instanceModel.ConfigCanBeNull.ShowMetricLogs)
                    {
                        var metric = new Metric
                        {
                            Server = instanceModel.State.ServerGuid,
                            MetricName = $"PerformLocalAnalysisAsync.CreateFileSources",
                            ElapsedDuration = stopWatch.ElapsedMilliseconds
                        };
                        instanceModel.State.Metrics.AddMetric(metric);
                    }

                    // Without a procedure instruction, nothing runs and control falls through to
                    // the empty result at the end.
                    if (instanceModel.ProcedureInstruction != null)
                    {
                        // The request carries the object's current properties, the file source,
                        // the object type and version, plus an empty string.
                        var request = new MetadataRequestWrapper(ovap.Properties, sources, objid.Type, ov, "");

                        // Execute the instructions
                        stopWatch = Stopwatch.StartNew();

                        // Deciding if we need to transfer the collection over or not -> RuntimeEnvironment.cs
                        var batchActions = instanceModel.ExecutableCustomConfigurationByScenario.Actions;

                        // The environment receives the scenario's batch actions; the null check
                        // after execution relies on what it exposes once the procedure has run.
                        var testEnv = new RuntimeEnvironment(application, operationContext, request, batchActions, this.CachedPropertyDefs);
                        var mdr = await instanceModel.ProcedureInstruction.ExecuteAsync(testEnv, inputParameters, loggingContext);
                        stopWatch.Stop();

                        if (instanceModel.ConfigCanBeNull.ShowMetricLogs)
                        {
                            var metric = new Metric
                            {
                                Server = instanceModel.State.ServerGuid,
                                MetricName = $"Procedure.ExecuteAsync",
                                ElapsedDuration = stopWatch.ElapsedMilliseconds
                            };
                            instanceModel.State.Metrics.AddMetric(metric);
                        }

                        if (testEnv.BatchActions == null)
                        {
                            throw new ArgumentException("Configuration did not generate properly - no batch action mappings.");
                        }

                        Vault vault = application.ApplicationContext.PermanentVault;
                        ConcurrentBag<MetadataSuggestionCollection> suggestionCollections = new ConcurrentBag<MetadataSuggestionCollection>();
                        int batchNumber = 0;

                        // No suggestions means nothing to group, so the raw result is returned and
                        // the grouping timer is never started.
                        if (mdr.Suggestions.Count == 0)
                        {
                            return mdr;
                        }

                        // for _Delivery_ , we end the analysis here, producing the suggestions
                        if (skipGroupingAndFiltering)
                        {
                            // With grouping skipped, the raw suggestions are returned unfiltered,
                            // including duplicates and multiple values per term.
                            return mdr;
                        }

                        stopWatch = Stopwatch.StartNew();
                        // Batch actions are processed in parallel; each builds its own grouping
                        // and filtered collection, so only the ConcurrentBag is shared between
                        // threads. batchNumber serves only as a label in trace messages.
                        Parallel.ForEach(testEnv.BatchActions,
                            (BatchAction batchAction) =>
                            {
                                // Only handle the set metadata actions here, as the sets may contain results that need to be merged into a group
                                if (batchAction.Type == BatchActionType.SetMetadata)
                                {
                                    // Groups the full procedure result by term for this action;
                                    // the vault is passed to the helper for its lookups.
                                    var suggestionsByTerm = SuggestionFilteringHelper.GroupSuggestionsByTerm(mdr, batchAction, vault);
                                    int grouped = suggestionsByTerm.Values.Sum(list => list.Count);
                                    loggingContext?.Trace($"{grouped} in batch {batchNumber} before grouping.");
                                    // Applies each suggestion's multiple-values rule inside each
                                    // term group; see FilterSuggestionsByMultiplicity.
                                    var filteredResult = FilterSuggestionsByMultiplicity(suggestionsByTerm);
                                    string filtered = $"{filteredResult.Count} in batch {batchNumber} after multiplicity " + "filtering.";
                                    loggingContext?.Trace($"{filtered}");
                                    suggestionCollections.Add(filteredResult);
                                    System.Threading.Interlocked.Increment(ref batchNumber);
                                }
                            }
                        );
                        stopWatch.Stop();

                        if (instanceModel.ConfigCanBeNull.ShowMetricLogs)
                        {
                            var metric = new Metric
                            {
                                Server = instanceModel.State.ServerGuid,
                                MetricName = $"Analyzer.ProcessAndGroup",
                                ElapsedDuration = stopWatch.ElapsedMilliseconds
                            };
                            instanceModel.State.Metrics.AddMetric(metric);
                        }

                        // The bag's order is unspecified, so the helper must merge collections
                        // that can arrive in any order into one unique set.
                        return new MetadataResult(SuggestionFilteringHelper.GetUniqueSuggestionsFromCollectionList(suggestionCollections.ToList()));
                    }
                }
                catch (System.Threading.ThreadAbortException)
                {
                }
                catch (Exception e)
                {
                    // The error is recorded against the object before logging, so it is counted
                    // even when no logging context exists.
                    instanceModel.AddError(ovap.ObjVer.ObjID, e);
                    {
                        // The read-error flag is tested first, so a file-read failure always gets
                        // the access message even if the exception is a remoting one.
                        if (accessor.ErrorInReadingFileContent)
                        {
                            parentLoggingContext?.ErrorFormat(e, "Could not access associated file \"{0}\" for this object.", accessor.Filename);
                        }
                        else if (e is System.Runtime.Remoting.RemotingException)
                        {
                            parentLoggingContext?.ErrorFormat(e, "Could not access remote object for file \"{0}\"", accessor.Filename);
                        }
                        else
                        {
                            parentLoggingContext?.ErrorFormat(e, "Error processing \"{0}\"", accessor.Filename);
                        }
                    }
                }
                finally
                {
                    // Runs on every path, including the early returns, so each created temp file
                    // is deleted; the deletion runs on a pool thread and is awaited.
                    if (!String.IsNullOrEmpty(tempFile))
                    {
                        await Task.Run(() =>
                        {
                            System.IO.File.Delete(tempFile);
                        }
                        );
                    }
                }

                // Reached after a caught exception or when no procedure instruction is set;
                // callers receive an empty result instead of an error.
                return new MetadataResult();
            }
            finally
            {
                // Ends the logging scope opened at the top for both the success and the error
                // paths.
                loggingContext?.Dispose();
            }
        }

        /// <summary>
        /// Filters and removes duplicate suggestions that are grouped by term.
        /// This runs through each list of suggestions by term and enforces multiplicity by the metadata suggestion type.
        /// </summary>
        /// <param name="suggestionsByTerm">list of suggestions grouped by term</param>
        /// <returns> list of final suggestions</returns>
        private MetadataSuggestionCollection FilterSuggestionsByMultiplicity(Dictionary<string, List<MetadataSuggestion>> suggestionsByTerm)
        {
            // Built fresh per call, so concurrent calls from the parallel loop never share this
            // collection.
            var filteredSuggestions = new MetadataSuggestionCollection();
            foreach (string term in suggestionsByTerm.Keys)
            {
                var suggestions = suggestionsByTerm[term];
                // A term with one suggestion bypasses the multiplicity rules entirely and is kept
                // as is.
                if (suggestions.Count == 1)
                {
                    var singleSuggestion = suggestions[0];
                    // necessary for multi value tags that are picked up as strings
                    if (singleSuggestion.CustomData == null)
                    {
                        singleSuggestion.CustomData = new Dictionary<string, string>();
                    }
                    filteredSuggestions.Add(singleSuggestion);
                    continue;
                }

                foreach (var suggestion in suggestions)
                {
                    SuggestionFilteringHelper.TryGetPropertyDefId(suggestion, out int propertyDefId);
                    SuggestionFilteringHelper.TryGetPropertyDefType(suggestion, out MFDataType propertyMFDataType);
                    // The multiple-values setting comes from the suggestion itself; a value other
                    // than the three handled cases leaves shouldAdd true.
                    SuggestionFilteringHelper.TryGetDealWithMultipleValues(suggestion, out DealWithMultipleValuesType dealWithMultipleValues);

                    string suggestionType = suggestion.Type;
                    bool shouldAdd = true; // Default to true to not break anything, but if some operation says not to add, then do not

                    switch (dealWithMultipleValues)
                    {
                        case DealWithMultipleValuesType.SetOnlyOneWithHighestConfidence:
                            // Reference comparison: only the exact instance returned as
                            // highest-confidence is kept; the lookup uses the suggestion's Type as
                            // the dictionary key.
                            shouldAdd = suggestion == SuggestionFilteringHelper.GetSuggestionWithHighestConfidence(suggestionsByTerm, suggestionType);
                            break;
                        case DealWithMultipleValuesType.SetAllValuesWhenApplicableWithoutDuplicates:
                            // Vault references and text values may coexist; ShouldAddSuggestion
                            // decides and may also evict lower-confidence suggestions already
                            // kept.
                            if (suggestion is VaultReferenceMetadataSuggestion || suggestion is TextValueMetadataSuggestion)
                            {
                                shouldAdd = ShouldAddSuggestion(filteredSuggestions, suggestion, out List<MetadataSuggestion> toRemove);
                                if (toRemove.Count > 0)
                                {
                                    foreach (var tR in toRemove)
                                    {
                                        filteredSuggestions.Remove(tR);
                                    }
                                }
                            }
                            else
                            {
                                // Other suggestion kinds fall back to keeping only the
                                // highest-confidence suggestion, as in the first case.
                                shouldAdd = (suggestion == SuggestionFilteringHelper.GetSuggestionWithHighestConfidence(suggestionsByTerm, suggestionType));
                            }
                            break;
                        case DealWithMultipleValuesType.DoNotSetMetadata:
                            // Uses the list under the suggestion's Type key: with 3 entries the
                            // suggestion is added, with 2 it is dropped.
                            shouldAdd = suggestionsByTerm[suggestionType].Count > 2; // the existing value will show as a group of 1
                            break;
                    }

                    if (shouldAdd)
                    {
                        filteredSuggestions.Add(suggestion);
                    }
                }
            }
            return filteredSuggestions;
        }

        /// <summary>
        /// Compares the candidate with every suggestion kept so far, from any term. Value-equal
        /// means reject. For kept entries with a property def id, the data type decides: multi-line
        /// text or multi-select lookup accepts immediately. Other types compare confidence, and a
        /// higher candidate replaces the kept entry.
        /// </summary>
        private bool ShouldAddSuggestion(MetadataSuggestionCollection resultSuggestions, MetadataSuggestion currentSuggestion, out List<MetadataSuggestion> suggestionsToRemove)
        {

            // Uses list here to handle the removal of values as we go and not directly modify the collection being iterated over
            List<MetadataSuggestion> isToRemove = new List<MetadataSuggestion>();
            // The out list is assigned before the loop so every return path hands back a list,
            // empty unless a replacement was chosen.
            suggestionsToRemove = isToRemove;

            foreach (var resultSuggestion in resultSuggestions)
            {
                if (resultSuggestion.ValueEquals(currentSuggestion))
                {
                    // Already stored
                    // Should never have duplicates in grouping, so return is fine here.
                    return false;
                }

                SuggestionFilteringHelper.TryGetPropertyDefId(resultSuggestion, out int propertyDefId);
                // -1 means no property def id could be read; such kept entries only get the
                // value-equality check.
                if (propertyDefId != -1)
                {
                    SuggestionFilteringHelper.TryGetPropertyDefType(resultSuggestion, out MFDataType propertyMFDataType);
                    switch (propertyMFDataType)
                    {
                        // An uninitialized type gives no rule, so the scan moves on to the next
                        // kept suggestion.
                        case MFDataType.MFDatatypeUninitialized:
                            {
                                continue;
                            }
                        case MFDataType.MFDatatypeMultiLineText:
                        case MFDataType.MFDatatypeMultiSelectLookup:
                            {
                                // Multi-value types accept at once, so kept entries after this one
                                // are not examined.
                                return true;
                            }
                        default:
                            {
                                // Equal confidence decides nothing and the scan continues; for
                                // example, kept 0.6 against current 0.8 marks the kept entry for
                                // removal and accepts the current one.
                                if (currentSuggestion.Confidence != resultSuggestion.Confidence)
                                {
                                    if (currentSuggestion.Confidence > resultSuggestion.Confidence)
                                    {
                                        suggestionsToRemove.Add(resultSuggestion);
                                        return true;
                                    }
                                    else
                                    {
                                        // Retain the highest confidence only
                                        return false;
                                    }
                                }
                                break;
                            }
                    }
                }
            }
            // No kept suggestion objected, so the candidate is added.
            return true;
        }

        /// <summary>
        /// Replaces the dictionary reference without locking; analyses already running keep using
        /// the RuntimeEnvironment they were built with.
        /// </summary>
        public void SetCachedPropertyDefs(Dictionary<int,PropertyDef> cachedPropertyDefs)
        {
            this.CachedPropertyDefs = cachedPropertyDefs;
        }
    }
}
