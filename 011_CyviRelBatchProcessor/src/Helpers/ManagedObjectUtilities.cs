/*
 * Gathers managed object versions from two kinds of source: promoted objects of external
 * repository connectors, fetched in pages, and a segmented search of the vault. Each page or
 * segment goes through a processing delegate that records object references into evaluation or
 * scenario state. The result then goes to a scenario action delegate. Around each retrieval, start
 * and completion timestamps are written to per-target state under instanceModel.LockObject and
 * pushed with UpdateServerWithLocalEntries. Connector retrieval runs one task per repository ID
 * and waits for all of them. The vault methods run on the calling thread. Smaller helpers build
 * default class values, filter files, track sizes, format display strings and compare lookups by a
 * string ID.
 */
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyviRel.Extensibility.Applications;
using CyviRel.ExternalConnectors.Libs.EntityExtractors;
using SolviVio.Common;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Components.State;
using CyviRel.BatchProcessor.Configuration.Interfaces;
using CyviRel.BatchProcessor.Models;
using SolviVio.Configuration.Logging;
using CyviRel.BatchProcessor.Configuration;

namespace CyviRel.BatchProcessor.Helpers
{
    /// <summary>
    /// Holds no state of its own; everything shared lives on instanceModel, and the timestamp
    /// writes are serialized on its LockObject.
    /// </summary>
    public static class ManagedObjectUtilities
    {
        /// <summary>
        /// Shape of the per-batch processing step. It receives the raw batch and returns the
        /// versions the scenario action should then see; ProcessObjectVersions below fits this
        /// shape.
        /// </summary>
        public delegate List<ObjVer> ProcessObjectVersionsDelegate(List<ObjVer> ovaps, IApplicationContext applicationContext, IInstanceModel instanceModel, bool isEvaluation, bool skipAddingAnalyzed, bool processEmptyFiles);

        /// <summary>
        /// Batch action variant that is handed the whole IBatchProcessorApplication; only
        /// GetVaultManagedObjectsObjectVersions2 uses it.
        /// </summary>
        public delegate void ScenarioObjectVersionsActionByAppDelegate(List<ObjVer> objectVersions, IOperationContext operationContext, IInstanceModel instanceModel, IBatchProcessorApplication application, bool isEvaluation);

        /// <summary>
        /// Batch action that is handed only the application context. The connector method and the
        /// first vault method call it after each processed page or segment.
        /// </summary>
        public delegate void ScenarioObjectVersionsActionDelegate(List<ObjVer> objectVersions, IOperationContext operationContext, IInstanceModel instanceModel, IApplicationContext applicationContext, bool isEvaluation);

        /// <summary>
        /// Page size for GetPromotedObjects. A page that comes back this full tells the connector
        /// loop that more may follow.
        /// </summary>
        private const int PageSize = 100;

        /// <param name="applicationContext">Application context containing the vault connection.</param>
        /// <param name="operationContext">Operation context.</param>
        /// <param name="instanceModel">Benchmark or Processor model.</param>
        /// <param name="isEvaluation">Whether to save the results in the Evaluation or Production storage spot.</param>
        /// <param name="skipAddingAnalyzed">Option from the state, mostly for Evaluation, to stop storing analyzed information to the state (since this could take up a lot of space).</param>
        /// <param name="checkDuplicates">Whether checking for duplicates is needed.</param>
        /// <param name="processEmptyFiles">Whether empty files should be filtered out.</param>
        /// <param name="processObjectVersions">Method to run on each object version returned from server in pages of 100 items.</param>
        /// <param name="scenarioActionDelegate">Method to run with current object versions, e.g. AddToQueue.</param>
        public static void GetExtRepoManagedObjectVersions(IApplicationContext applicationContext, IOperationContext operationContext, IInstanceModel instanceModel, bool isEvaluation, bool skipAddingAnalyzed, bool checkDuplicates, bool processEmptyFiles,
            ProcessObjectVersionsDelegate processObjectVersions, ScenarioObjectVersionsActionDelegate scenarioActionDelegate, Dictionary<string, string> lastSeenObjIdByRepo = null)
        {
            var vault = applicationContext.PermanentVault;
            var wasCanceled = instanceModel.CancellationTokenSource.Token.IsCancellationRequested;
            var config = instanceModel.ConfigCanBeNull;
            // A null config means nothing to scan, so the method returns before starting any task
            // or writing any state.
            if (config == null)
            {
                return;
            }

            var MFAssetIndexingRepoTasks = new List<Task>();

            // An enabled repository can list several indexed repository IDs. One task starts per
            // ID, so the connectors of all repositories page concurrently.
            foreach (var externalRepository in config.TargetConfiguration.ExternalRepositories)
            {
                if (!externalRepository.Enabled)
                {
                    continue;
                }

                foreach (var connectorGuid in externalRepository.IndexedRepositoryIds)
                {
                    // The token given to Task.Run only stops a task that has not started yet. Once
                    // running, the lambda stops itself by checking the token before each page.
                    MFAssetIndexingRepoTasks.Add(Task.Run(() =>
                    {
                        // The logging context prefixes messages with the connector GUID. With no
                        // Logger it is null, which the using statement and the ?. calls tolerate.
                        using (var loggingContext = instanceModel.Logger?.BeginLoggingContext($"[Connector {connectorGuid}]"))
                        {
                            loggingContext?.Trace($"Connector is enabled.");

                            // Evaluation runs write to EvaluationState and other runs to
                            // ScenarioState. The target is looked up by connector GUID, so each
                            // connector keeps its own timestamps.
                            var stateCollection = isEvaluation ? instanceModel.State.EvaluationState.TargetStates : instanceModel.State.ScenarioState.TargetStates;
                            var targetState = stateCollection.GetTarget(connectorGuid);

                            if (targetState == null)
                            {
                                loggingContext?.Trace($"Couldn't get target state.");
                                return;
                            }

                            ObjID lastSeenObjId = null;

                            // The resume map holds ObjID strings keyed by connector GUID. A
                            // connector without an entry passes null as its first cursor to
                            // GetPromotedObjects.
                            if (lastSeenObjIdByRepo != null && lastSeenObjIdByRepo.ContainsKey(connectorGuid))
                            {
                                lastSeenObjId = MFUtils.ParseObjIDString(lastSeenObjIdByRepo[connectorGuid]); 
                            }

                            // Connector tasks run in parallel over the same state collection, so
                            // the timestamp write and the server push happen under the shared
                            // instance lock.
                            lock (instanceModel.LockObject)
                            {
                                targetState.ManagedRetrievalStartTime = DateTime.UtcNow;
                                stateCollection.UpdateServerWithLocalEntries();
                            }

                            ObjIDPairs results;
                            // Each pass checks cancellation, fetches up to PageSize pairs after
                            // lastSeenObjId, processes them, runs the action and advances the
                            // cursor. For example, 250 promoted objects give pages of 100, 100 and
                            // 50, and the page of 50 ends the loop. With exactly 200, a third call
                            // returns 0 and the break ends it.
                            do
                            {
                                wasCanceled = instanceModel.CancellationTokenSource.Token.IsCancellationRequested;
                                if (wasCanceled)
                                {
                                    // Returning here skips the completion timestamp, so a canceled
                                    // connector keeps only its start time.
                                    return;
                                }

                                // The cursor is the ManagedID taken from the previous page, so
                                // each call continues where the last one stopped.
                                results = vault.ExternalObjectOperations.GetPromotedObjects(connectorGuid, lastSeenObjId, PageSize);
                                if (results.Count == 0)
                                {
                                    break;
                                }

                                loggingContext?.DebugFormat("Retrieved {0} external managed results", results.Count);

                                // Turns the pairs into latest ObjVers and records them in state.
                                // The list can be shorter than the page if cancellation or an
                                // exception stops the conversion part way.
                                var ovapsSeenList = ProcessObjectIdPairs(results, vault, applicationContext, instanceModel, loggingContext, isEvaluation, skipAddingAnalyzed, processEmptyFiles, processObjectVersions);
                                // The action always runs on whatever list came back, including an
                                // empty or partial one.
                                scenarioActionDelegate.Invoke(ovapsSeenList, operationContext, instanceModel, applicationContext, isEvaluation);

                                if (results.Count > 0)
                                {
                                    // The ManagedID read at results[results.Count] becomes the
                                    // cursor for the next GetPromotedObjects call.
                                    lastSeenObjId = results[results.Count].ManagedID; 
                                }

                            } while (results.Count == PageSize);

                            // Reached only when the loop ends without cancellation, so a
                            // completion time marks a full pass for this connector.
                            lock (instanceModel.LockObject)
                            {
                                targetState.ManagedRetrievalCompletionTime = DateTime.UtcNow;
                                stateCollection.UpdateServerWithLocalEntries();
                            }
                        }

                        return;
                    }, instanceModel.CancellationTokenSource.Token));
                }
            }
            // Blocks the caller until every connector task has ended. GetResult rethrows an
            // exception from a task that faulted or was canceled.
            Task.WhenAll(MFAssetIndexingRepoTasks.ToArray()).GetAwaiter().GetResult();
        }

        /// <param name="applicationContext">Application context containing the vault connection.</param>
        /// <param name="operationContext">Operation context.</param>
        /// <param name="instanceModel">Benchmark or Processor model.</param>
        /// <param name="isEvaluation">Whether to save the results in the Evaluation or Production storage spot.</param>
        /// <param name="skipAddingAnalyzed">Option from the state, mostly for Evaluation, to stop storing analyzed information to the state (since this could take up a lot of space).</param>
        /// <param name="checkDuplicates">Whether checking for duplicates is needed.</param>
        /// <param name="processEmptyFiles">Whether empty files should be filtered out.</param>
        /// <param name="processMdfs">If true, then im files will not be excluded, if false, img files will be excluded from retrieval (no.</param>
        /// <param name="processObjectVersions">Method to run on each object version returned from server in pages of 100 items.</param>
        /// <param name="scenarioActionDelegate">Method to run with current object versions, e.g. AddToQueue.</param>
        public static void GetVaultManagedObjectsObjectVersions(IApplicationContext applicationContext, IOperationContext operationContext, IInstanceModel instanceModel, bool isEvaluation, bool skipAddingAnalyzed, bool checkDuplicates, bool processEmptyFiles, bool processMdfs,
            ProcessObjectVersionsDelegate processObjectVersions, ScenarioObjectVersionsActionDelegate scenarioActionDelegate, bool searchLastModified = false)
        {
            var vault = applicationContext.PermanentVault;
            var config = instanceModel.ConfigCanBeNull;

            if (config == null)
            {
                return;
            }

            var targetConfig = config.TargetConfiguration;
            var stateCollection = isEvaluation ? instanceModel.State.EvaluationState.TargetStates : instanceModel.State.ScenarioState.TargetStates;
            // Vault scanning keeps its state under the fixed key "Vault", in the same collection
            // that holds the connector GUID keys.
            var targetState = stateCollection.GetTarget("Vault");

            if (targetState == null)
            {
                instanceModel.Logger?.Trace($"Couldn't get target state for vault.");
                return;
            }

            var cancellationToken = instanceModel.CancellationTokenSource.Token;
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // When vault scanning is disabled no search runs, yet the completion timestamp at the
            // end is still written and pushed.
            if (targetConfig.VaultConfiguration.Enabled)
            {
                instanceModel.Logger?.Trace($"Vault scan is enabled.");
                var indexingVaultConfig = targetConfig.VaultConfiguration;
                // The search conditions combine the configured filter criteria with the
                // processEmptyFiles and processMdfs flags.
                var criteria = indexingVaultConfig.VaultSearchFilterCriteria.GetSearchConditions(vault, processEmptyFiles, processMdfs);                
                // The helper starts from instanceModel.State.CurrentSegment and the configured
                // SegmentSize; its results are read one at a time through the enumerator.
                var segmentedSearchHelper = new SegmentedSearchHelper(indexingVaultConfig.SegmentSize, instanceModel.State.CurrentSegment);
                var objVerEnumerator = segmentedSearchHelper.FindAll(criteria, applicationContext.PermanentVault, instanceModel, instanceModel.CancellationTokenSource.Token).GetEnumerator();
                var currentSegmentOvaps = new List<ObjVer>();

                lock (instanceModel.LockObject)
                {
                    targetState.ManagedRetrievalStartTime = DateTime.UtcNow;
                    stateCollection.UpdateServerWithLocalEntries();
                }

                // Versions pile up until SegmentSize of them are collected, and then the batch is
                // processed and cleared. For example, SegmentSize 500 and 1,234 hits give two
                // batches of 500 inside the loop and 234 after it. A SegmentSize of zero or less
                // never equals a count of at least one, so every hit lands in the single batch
                // after the loop.
                while (objVerEnumerator.MoveNext())
                {
                    cancellationToken = instanceModel.CancellationTokenSource.Token;
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Breaks instead of returning so that the check after the loop decides. On
                        // cancellation any partial batch is dropped and the completion time is not
                        // written.
                        break;
                    }

                    currentSegmentOvaps.Add(objVerEnumerator.Current.ObjVer);

                    if (currentSegmentOvaps.Count == indexingVaultConfig.SegmentSize)
                    {
                        instanceModel.Logger?.DebugFormat("Retrieved {0} vault managed results.", currentSegmentOvaps.Count);

                        var ovapsSeenList = processObjectVersions(currentSegmentOvaps, applicationContext, instanceModel, isEvaluation, skipAddingAnalyzed, processEmptyFiles);
                        scenarioActionDelegate.Invoke(ovapsSeenList, operationContext, instanceModel, applicationContext, isEvaluation);

                        // The action has already run on this batch, so clearing only resets the
                        // buffer for the next segment. A delegate that kept a reference to the
                        // passed list would see it emptied.
                        currentSegmentOvaps.Clear();
                    }
                }

                cancellationToken = instanceModel.CancellationTokenSource.Token;
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Handles the remainder left over from the last partial segment, which is smaller
                // than SegmentSize.
                if (currentSegmentOvaps.Count > 0)
                {
                    instanceModel.Logger?.DebugFormat("Retrieved {0} vault managed results.", currentSegmentOvaps.Count);

                    var ovapsSeenList = processObjectVersions(currentSegmentOvaps, applicationContext, instanceModel, isEvaluation, skipAddingAnalyzed, processEmptyFiles);
                    scenarioActionDelegate.Invoke(ovapsSeenList, operationContext, instanceModel, applicationContext, isEvaluation);
                }
            }

            // Runs whether or not scanning was enabled, but never after cancellation, which
            // returns above.
            lock (instanceModel.LockObject)
            {
                targetState.ManagedRetrievalCompletionTime = DateTime.UtcNow;
                stateCollection.UpdateServerWithLocalEntries();
            }
        }


        /// <param name="application">Batch Processor Application containing the vault connection.</param>
        /// <param name="instanceModel">Benchmark or Processor model.</param>
        /// <param name="isEvaluation">Whether to save the results in the Evaluation or Production storage spot.</param>
        /// <param name="skipAddingAnalyzed">Option from the state, mostly for Evaluation, to stop storing analyzed information to the state (since this could take up a lot of space).</param>
        /// <param name="checkDuplicates">Whether checking for duplicates is needed.</param>
        /// <param name="processEmptyFiles">Whether empty files should be filtered out.</param>
        /// <param name="processMdfs">If true, then im files will not be excluded, if false, img files will be excluded from retrieval (no.</param>
        /// <param name="processObjectVersions">Method to run on each object version returned from server in pages of 100 items.</param>
        /// <param name="scenarioActionDelegate">Method to run with current object versions, e.g. AddToQueue.</param>
        public static void GetVaultManagedObjectsObjectVersions2(IBatchProcessorApplication application, IOperationContext operationContext, IInstanceModel instanceModel, bool isEvaluation, bool skipAddingAnalyzed, bool checkDuplicates, bool processEmptyFiles, bool processMdfs,
            ProcessObjectVersionsDelegate processObjectVersions, ScenarioObjectVersionsActionByAppDelegate scenarioActionDelegate, DateTime? lastSearchDateUtc = default(DateTime?))
        {
            // Follows the same flow as GetVaultManagedObjectsObjectVersions, with two differences.
            // The action receives the application object, and lastSearchDateUtc only chooses which
            // pair of timestamps is written; its value never reaches the search conditions.
            var applicationContext = application.ApplicationContext;
            var vault = applicationContext.PermanentVault;
            var config = instanceModel.ConfigCanBeNull;

            if (config == null)
            {
                return;
            }

            var targetConfig = config.TargetConfiguration;
            var stateCollection = isEvaluation ? instanceModel.State.EvaluationState.TargetStates : instanceModel.State.ScenarioState.TargetStates;
            var targetState = stateCollection.GetTarget("Vault");

            if (targetState == null)
            {
                instanceModel.Logger?.Trace($"Couldn't get target state for vault.");
                return;
            }

            var cancellationToken = instanceModel.CancellationTokenSource.Token;
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (targetConfig.VaultConfiguration.Enabled)
            {
                instanceModel.Logger?.Trace($"Vault scan is enabled.");
                var indexingVaultConfig = targetConfig.VaultConfiguration;
                var criteria = indexingVaultConfig.VaultSearchFilterCriteria.GetSearchConditions(vault, processEmptyFiles, processMdfs);
                var segmentedSearchHelper = new SegmentedSearchHelper(indexingVaultConfig.SegmentSize, instanceModel.State.CurrentSegment);
                var objVerEnumerator = segmentedSearchHelper.FindAll(criteria, applicationContext.PermanentVault, instanceModel, instanceModel.CancellationTokenSource.Token).GetEnumerator();
                var currentSegmentOvaps = new List<ObjVer>();

                lock (instanceModel.LockObject)
                {
                    // With a last-search date the run counts as a last-modified pass and sets
                    // LastModifiedRetrievalStartTime. Without one it counts as a full managed
                    // pass.
                    if (lastSearchDateUtc.HasValue)
                    {
                        targetState.LastModifiedRetrievalStartTime = DateTime.UtcNow;
                    }
                    else
                    {
                        targetState.ManagedRetrievalStartTime = DateTime.UtcNow;
                    }
                    stateCollection.UpdateServerWithLocalEntries();
                }

                while (objVerEnumerator.MoveNext())
                {
                    cancellationToken = instanceModel.CancellationTokenSource.Token;
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // Batching here matches the first vault method: full segments are processed
                    // inside the loop and the remainder after it.
                    currentSegmentOvaps.Add(objVerEnumerator.Current.ObjVer);
                    if (currentSegmentOvaps.Count == indexingVaultConfig.SegmentSize)
                    {
                        instanceModel.Logger?.DebugFormat("Retrieved {0} vault managed results.", currentSegmentOvaps.Count);

                        var ovapsSeenList = processObjectVersions(currentSegmentOvaps, applicationContext, instanceModel, isEvaluation, skipAddingAnalyzed, processEmptyFiles);
                        scenarioActionDelegate.Invoke(ovapsSeenList, operationContext, instanceModel, application, isEvaluation);

                        currentSegmentOvaps.Clear();
                    }
                }

                cancellationToken = instanceModel.CancellationTokenSource.Token;
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (currentSegmentOvaps.Count > 0)
                {
                    instanceModel.Logger?.DebugFormat("Retrieved {0} vault managed results.", currentSegmentOvaps.Count);

                    var ovapsSeenList = processObjectVersions(currentSegmentOvaps, applicationContext, instanceModel, isEvaluation, skipAddingAnalyzed, processEmptyFiles);
                    scenarioActionDelegate.Invoke(ovapsSeenList, operationContext, instanceModel, application, isEvaluation);
                }
            }

            lock (instanceModel.LockObject)
            {
                // A finished last-modified pass records its completion time and resets its start
                // time to DateTime.MinValue. A full pass records only
                // ManagedRetrievalCompletionTime and leaves its start time unchanged.
                if (lastSearchDateUtc.HasValue)
                {
                    targetState.LastModifiedRetrievalCompletionTime = DateTime.UtcNow;
                    targetState.LastModifiedRetrievalStartTime = DateTime.MinValue;
                }
                else
                {
                    targetState.ManagedRetrievalCompletionTime = DateTime.UtcNow;
                }

                stateCollection.UpdateServerWithLocalEntries();
            }
        }

        /// <summary>
        /// Builds a Class property value for objVer's object type and also returns that type's
        /// classes through objectClasses. classId stays 0 for documents and document collections,
        /// and for any other type with no class flagged DefaultClass. Otherwise it is the ID of the
        /// first flagged class in collection order.
        /// </summary>
        public static PropertyValue GetDefaultClassPropertyValue(Vault vault, ObjVer objVer, out ObjectClasses objectClasses)
        {
            int classId = 0;
            objectClasses = vault.ClassOperations.GetObjectClasses(objVer.Type);
            if (objVer.Type != (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument && objVer.Type != (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection)
            {
                // Documents and document collections don't have class as normal property, but every other object type does (Class is MFBuiltInPropertyDefClass).
                foreach (ObjectClass o in objectClasses)
                {
                    if (o.DefaultClass)
                    {
                        classId = o.ID;
                        break;
                    }
                }
            }
            PropertyValue value = new PropertyValue();
            value.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass;
            // The value is set as a single-select lookup holding the chosen class ID, or 0.
            value.Value.SetValue(MFDataType.MFDatatypeLookup, classId);
            return value;
        }

        /// <summary>
        /// Resolves each pair's ManagedID to the latest ObjVer in the vault, gathers those versions
        /// and their object references, and adds the references to evaluation or scenario state in
        /// one call. On cancellation the loop stops, but the versions gathered so far are still
        /// added to state. Any exception is logged, and the versions gathered before it are
        /// returned without the state update.
        /// </summary>
        private static List<ObjVer> ProcessObjectIdPairs(ObjIDPairs results, Vault vault, IApplicationContext applicationContext, IInstanceModel instanceModel, ILoggingContext parentLoggingContext, bool isEvaluation, bool skipAddingAnalyzed, bool processEmptyFiles, ProcessObjectVersionsDelegate processOvaps)
        {
            var config = instanceModel.ConfigCanBeNull;
            var objVersionList = new List<ObjVer>();

            if (config == null)
            {
                return objVersionList;
            }

            try
            {
                var objectRefList = new List<ObjectReference>();
                if (results.Count > 0)
                {
                    foreach (ObjIDPair o in results)
                    {
                        if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                        {
                            break;
                        }

                        // Makes one vault call per pair, so a full page of 100 costs 100 calls.
                        var currObjVer = vault.ObjectOperations.GetLatestObjVerEx(o.ManagedID, false, false, false);
                        objVersionList.Add(currObjVer);
                        objectRefList.Add(new ObjectReference(currObjVer.ObjID));
                    }

                    // The isEvaluation flag picks the same state side here as the target-state
                    // selection in the caller.
                    if (isEvaluation)
                    {
                        if (objectRefList.Count > 0)
                        {
                            instanceModel.State.EvaluationState.AddMultipleObjects(objectRefList);
                        }
                    }
                    else
                    {
                        if (objectRefList.Count > 0)
                        {
                            instanceModel.State.ScenarioState.AddMultipleObjects(objectRefList);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catching here keeps one failed page from ending the connector task. The caller
                // still runs the scenario action on the partial list.
                parentLoggingContext?.ErrorFormat(e, "Could not process object id pairs. {0}", e);
            }

            return objVersionList;
        }

        /// <summary>
        /// Copies the versions into a new list and adds their object references to evaluation or
        /// scenario state in one call. Its parameters line up with ProcessObjectVersionsDelegate,
        /// since the List the delegate passes converts to IEnumerable, so it can be passed as
        /// processObjectVersions. Unlike ProcessObjectIdPairs, a cancellation returns the partial
        /// list before any state update.
        /// </summary>
        public static List<ObjVer> ProcessObjectVersions(IEnumerable<ObjVer> objectVersions, IApplicationContext applicationContext, IInstanceModel instanceModel, bool isEvaluation, bool skipAddingAnalyzed, bool processEmptyFiles)
        {
            var objVersionList = new List<ObjVer>();

            try
            {
                var objectRefList = new List<ObjectReference>();
                foreach (var objectVersion in objectVersions)
                {
                    if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        break;
                    }

                    objectRefList.Add(new ObjectReference(objectVersion.ObjID));
                    objVersionList.Add(objectVersion);
                }

                if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    return objVersionList;
                }

                // Empty input reaches neither AddMultipleObjects call and returns an empty list.
                if (isEvaluation)
                {
                    if (objectRefList.Count > 0)
                    {
                        instanceModel.State.EvaluationState.AddMultipleObjects(objectRefList);
                    }
                }
                else
                {
                    if (objectRefList.Count > 0)
                    {
                        instanceModel.State.ScenarioState.AddMultipleObjects(objectRefList);
                    }
                }
            }
            catch (Exception e)
            {
                // After a failure the versions copied so far are still returned, so callers may
                // act on objects whose references never reached state.
                instanceModel.Logger?.Error(e, $"ManagedObjectUtilities: Could not process managed objects.");
            }

            return objVersionList;
        }

        /// <summary>
        /// Builds a file accessor for each file of the version and runs the filter rules on it. The
        /// first failing file, or any exception, makes the whole version fail. On true, accessor
        /// holds the last file's accessor; a version with no files returns true with accessor still
        /// null.
        /// </summary>
        public static bool PassesFilteringCheck(IInstanceModel instanceModel, ObjectVersionAndProperties ovap, CrawlerFilterCriteria filterCriteria, IApplicationContext applicationContext, ILoggingContext parentLoggingContext, out VaultObjectFileAccessor accessor)
        {
            var vault = applicationContext.PermanentVault;
            accessor = null;
            foreach (ObjectFile file in ovap.VersionData.Files)
            {
                try
                {
                    // Whether container files are unpacked for filtering follows
                    // filterCriteria.UnpackContainerFiles.
                    accessor = new VaultObjectFileAccessor(applicationContext, ovap, file, filterCriteria.UnpackContainerFiles, null);
                    if (!filterCriteria.PassesFilteringRules(instanceModel, accessor, indexingConfigurationEnabled: true, vault, parentLoggingContext))
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // An error counts as a filter failure, so the version is skipped rather than
                    // processed.
                    parentLoggingContext?.ErrorFormat(e, "Error occured when performing filtering logic, assuming will be filtered: {0}", e.Message);
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Sums the logical sizes of all files; null Files gives 0. For example, files of size 1000
        /// and 2500 give 3500.
        /// </summary>
        public static long GetFileSize(ObjectVersion objectVersion)
        {
            var objectFiles = objectVersion.Files;
            long fileSize = 0;
            if (objectFiles != null)
            {
                foreach (ObjectFile file in objectFiles)
                {
                    fileSize += file.LogicalSizeEx.Size;
                }
            }
            return fileSize;
        }

        /// <summary>
        /// When TrackFileSize is true the summed file size is added; otherwise 0 is passed, so
        /// IncrementDataAnalyzed runs once per version either way. Errors from the size lookup are
        /// logged, not thrown.
        /// </summary>
        public static void TrackFileSize(IBatchConfiguration configuration, IInstanceModel instanceModel, ObjectVersion versionData, ILoggingContext parentLoggingContext)
        {
            try
            {
                if (configuration.TrackFileSize == true)
                {
                    instanceModel.IncrementDataAnalyzed(GetFileSize(versionData));
                }
                else
                {
                    instanceModel.IncrementDataAnalyzed(0);
                }
            }
            catch (Exception e)
            {
                parentLoggingContext.Error(e, $"Could not determine file size.");
            }
        }

        /// <summary>
        /// Builds a display string from three parts: the HTML-encoded title in quotes, a vault part
        /// when the ObjID's ID is nonzero, and an external part when ExternalRepositoryName is not
        /// blank. Both parts can appear together. For example, title A&amp;B with ID 5 and no
        /// repository name gives "A&amp;amp;B" ( Vault Object, ID=5 ).
        /// </summary>
        public static string ObjectInfoString(ObjectVersionAndProperties p)
            => "\"" + System.Net.WebUtility.HtmlEncode(p.VersionData.Title) + "\"" +
               (p.ObjVer.ObjID.ID == 0 ? "" : " ( Vault Object, ID=" + p.ObjVer.ObjID.ID.ToString() + " )") +
               (string.IsNullOrWhiteSpace(p.ObjVer.ExternalRepositoryName) ? "" : " ( External Object, ConnectionID=" + System.Net.WebUtility.HtmlEncode(p.ObjVer.ExternalRepositoryName) + "; RepositoryObjectID = \"" + System.Net.WebUtility.HtmlEncode(p.ObjVer.ExternalRepositoryObjectID) + "\" )");
    }

    /// <summary>
    /// Matches lookups by their external repository object ID or by their item number as text, so
    /// one comparison serves both vault and external lookups.
    /// </summary>
    public static class PropertyValueHelper
    {
        /// <summary>
        /// Any exception from the conversion gives false and a null value instead of propagating.
        /// </summary>
        public static bool TryGetValueAsLookup(this PropertyValue propertyValue, out Lookup value)
        {
            try
            {
                value = propertyValue.TypedValue.GetValueAsLookup();
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Multi-select counterpart of TryGetValueAsLookup, following the same rule that any
        /// exception gives false and null.
        /// </summary>
        public static bool TryGetValueAsLookups(this PropertyValue propertyValue, out Lookups value)
        {
            try
            {
                value = propertyValue.TypedValue.GetValueAsLookups();
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Returns true only when both values are multi-select lookups with equal counts and each
        /// pv1 lookup finds a pv2 lookup with the same string ID. Matching is not one-to-one: {A,
        /// A} against {A, B} passes, because both A entries find the same A. Order is ignored, and
        /// the work grows with the product of the two counts.
        /// </summary>
        public static bool MultiSelectLookupsAreEqual(PropertyValue pv1, PropertyValue pv2)
        {
            if (pv1.TypedValue.DataType != MFDataType.MFDatatypeMultiSelectLookup ||
                pv2.TypedValue.DataType != MFDataType.MFDatatypeMultiSelectLookup)
            {
                return false;
            }

            var pv1Lookups = pv1.TypedValue.GetValueAsLookups();
            var pv2Lookups = pv2.TypedValue.GetValueAsLookups();

            if (pv1Lookups.Count != pv2Lookups.Count)
            {
                return false;
            }

            foreach (Lookup pv1Lookup in pv1Lookups)
            {
                var pv1LookupStringId = GetStringIdForLookup(pv1Lookup);
                var containsMatchingPv2Lookup = false;
                foreach (Lookup pv2Lookup in pv2Lookups)
                {
                    var pv2LookupStringId = GetStringIdForLookup(pv2Lookup);

                    // note: we are comparing strings rather than native lookup
                    // comparisons here because they could be external lookups that
                    // may be unable to be compared with the lookup ToString method.
                    if (pv1LookupStringId.Equals(pv2LookupStringId))
                    {
                        containsMatchingPv2Lookup = true;
                        break;
                    }
                }

                // this pv1 lookup is not inside the pv2,
                // lets fail this comparison.
                if (!containsMatchingPv2Lookup)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Both values must be single-select lookups. Any other data type on either side returns
        /// false instead of throwing, and the check runs before either value is read.
        /// </summary>
        public static bool LookupsAreEqual(PropertyValue pv1, PropertyValue pv2)
        {
            if (pv1.TypedValue.DataType != MFDataType.MFDatatypeLookup || 
                pv2.TypedValue.DataType != MFDataType.MFDatatypeLookup)
            {
                return false;
            }

            var pv1Lookup = pv1.TypedValue.GetValueAsLookup();
            var pv2Lookup = pv2.TypedValue.GetValueAsLookup();
            var pv1LookupStringId = GetStringIdForLookup(pv1Lookup);
            var pv2LookupStringId = GetStringIdForLookup(pv2Lookup);
            return pv1LookupStringId.Equals(pv2LookupStringId);
        }

        /// <summary>
        /// A non-blank external ID wins; otherwise the item number is used as text. As a result, an
        /// external ID "12" and a vault item 12 compare as equal.
        /// </summary>
        public static string GetStringIdForLookup(Lookup x)
        {
            if (!string.IsNullOrWhiteSpace(x.ExternalRepositoryObjectID))
            {
                return x.ExternalRepositoryObjectID;
            }

            return x.Item.ToString();
        }
    }
}
