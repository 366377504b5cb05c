/*
 * Periodically gathers value list item names, plus selected property values of those items, for
 * each configured suggestion term and sends them to a matcher service as training data. Start
 * cancels any waiting or running sync tasks and queues one fresh task. Each RunTaskAsync run
 * re-queues the next task when its job completes, then calls GatherAndTransmitDataAsync. That
 * method pages items out of the vault per mapped property and turns each into patterns keyed to
 * value list and item IDs, capped at a configured count, then sends a gRPC or HTTP training
 * request. The matcher client is built once, on the first await of the lazy, and that build also
 * sets the useGrpc flag that the send step reads.
 */
using CyviRel.Extensibility;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.SimpleLog;
using CyviRel.SmartMetadata.Configuration;
using SolviVio.Common.ApplicationTaskQueue;
using SolviVio.MultiserverMode;
using MFilesAPI;
using CyviRel.ServerBackends.Common.Http;
using CyviRel.ServerBackends.Common.Utils;
using CyviRel.ServerBackends.MatcherClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace CyviRel.SmartMetadata
{
    /// <summary>
    /// Owns one matcher client and one cancellation source for its lifetime; Dispose cancels any
    /// gathering in progress and disposes the client if it was ever created.
    /// </summary>
    internal class ValueListSynchronizer : IDisposable
    {
        /// <summary>
        /// Supplies both the suggestion declarations and the custom configuration; the two
        /// properties below read through it on every access, so they see the current configuration
        /// rather than a copy taken at construction.
        /// </summary>
        private CyviRel.Extensibility.Framework.IntelligenceServices.IntelligenceServiceConfiguration<CyviRel.SmartMetadata.Configuration.MetadataPredictorConfiguration> structureConfig;
        private MFilesAPI.Vault vault;
        /// <summary>
        /// Its Init is called at the start of every gather run, before ShouldSearchConditionsBeUsed
        /// asks it about searchable properties.
        /// </summary>
        private ValueListHelper helper;
        /// <summary>
        /// Builds the matcher client only on first await, so constructing the synchronizer does no
        /// network work.
        /// </summary>
        private AsyncLazy<CyviRel.ServerBackends.MatcherClient.IMatcherService> matcherServiceLazy;
        /// <summary>
        /// Stays false until the lazy's initializer runs; the send step only reads it after
        /// awaiting the lazy, so the value is settled by then.
        /// </summary>
        private bool useGrpc;
        private AddMsgDelegate addMsg;
        private bool disposed;
        private CyviRel.SmartMetadata.Configuration.MetadataPredictorConfiguration CustomConfiguration => this.structureConfig.CustomConfiguration;

        private CyviRel.SmartMetadata.Configuration.ValueListSyncConfiguration ValueListSyncConfig => this.CustomConfiguration.ValueListSyncConfig;

        /// <summary>
        /// Cancelled only in Dispose; RunTaskAsync passes this token to the gather step rather than
        /// the job's own token.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        internal ValueListSynchronizer(
          MFilesAPI.Vault vault,
          CyviRel.Extensibility.Framework.IntelligenceServices.IntelligenceServiceConfiguration<CyviRel.SmartMetadata.Configuration.MetadataPredictorConfiguration> structureConfig,
          AddMsgDelegate addMsg,
          MetadataPredictorApplication application)
        {
            this.vault = vault;
            this.structureConfig = structureConfig;
            this.addMsg = addMsg;
            helper = new ValueListHelper();
            // The factory captures the application so the feature flags and endpoint are resolved
            // when the client is first needed, not here.
            this.matcherServiceLazy = new AsyncLazy<CyviRel.ServerBackends.MatcherClient.IMatcherService>((Func<System.Threading.Tasks.Task<CyviRel.ServerBackends.MatcherClient.IMatcherService>>)(async () => await this.InitializeMatcherServiceAsync(application)));
        }

        private async System.Threading.Tasks.Task<CyviRel.ServerBackends.MatcherClient.IMatcherService> InitializeMatcherServiceAsync(MetadataPredictorApplication application)
        {
            var features = new SmartMetadataFlaggedFeatures(application.ApplicationContext);
            string endpoint;
            // An empty dedicated matcher endpoint falls back to the general predictor endpoint, so
            // a single configured endpoint serves both.
            if (string.IsNullOrEmpty(ValueListSyncConfig.MatcherEndpoint))
            {
                endpoint = CustomConfiguration.Endpoint;
            }
            else
            {
                endpoint = ValueListSyncConfig.MatcherEndpoint;
            }
            // Probes the endpoint and port to learn whether the server speaks gRPC; the result is
            // combined with the feature flag below.
            var supportsGrpc = await CyviRel.ServerBackends.Common.Grpc.AbstractGrpcClient.IsGrpcEnabledAsync(endpoint, CustomConfiguration.Port);
            // gRPC is chosen only when the flag allows it and the probe succeeded; a flag set
            // against a server without gRPC falls through to HTTP with a warning.
            this.useGrpc = features.CanUseGrpc && supportsGrpc;
            if (features.CanUseGrpc && !supportsGrpc)
            {
                this.addMsg.Invoke("Matcher service does not support gRPC; falling back to HTTP client", VerbosityOptions.Warning);
            }
            
            CyviRel.ServerBackends.MatcherClient.IMatcherService matcherService ;
            if (useGrpc)
            {
                this.addMsg.Invoke($"Connecting to {endpoint} using gRPC. ", VerbosityOptions.Info);
                matcherService = new CyviRel.ServerBackends.MatcherClient.MatcherGrpcClient(endpoint, vault.GetGUID(), MetadataPredictorApplication.clientId, MetadataPredictorApplication.clientSecret, CustomConfiguration.ApiKey, CyviRel.SmartMetadata.Configuration.MetadataPredictorConfiguration.GetHeaders(), CustomConfiguration.Port);
            }
            else
            {
                // Only the HTTP client adds the "/matcher" path; the gRPC client receives the bare
                // endpoint plus the configured port.
                endpoint = endpoint + "/matcher";
                this.addMsg.Invoke($"Connecting to {endpoint} using HTTP.", VerbosityOptions.Info);
                matcherService = new CyviRel.ServerBackends.MatcherClient.MatcherClient(endpoint, vault.GetGUID(), CustomConfiguration.HttpTimeout, MetadataPredictorApplication.clientId, MetadataPredictorApplication.clientSecret, CustomConfiguration.ApiKey, CyviRel.SmartMetadata.Configuration.MetadataPredictorConfiguration.GetHeaders());
            }
            // Token signature checking is turned on only for the HTTP client; the "as" cast yields
            // null for any other client type, so nothing is called in that case.
            if (features.CanVerifyTokens && !useGrpc)
            {
                this.addMsg.Invoke("Enabled JWT signature check.", VerbosityOptions.Info);
                (matcherService as MatcherClient)?.EnableKeyVerification(CustomConfiguration.KeyName[1], CustomConfiguration.KeyServer, CustomConfiguration.KeyTenantId, CustomConfiguration.KeyClientId, CustomConfiguration.KeyClientSecret, MetadataPredictorApplication.matcherServerId);
            }

            return matcherService;
        }

        /// <summary>
        /// Forces the lazy to build the client, then runs a network check only if the client
        /// implements IRemoteClient, and logs the outcome through DisplayNetworkErrors.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeMatcherServiceAsync()
        {
            if (await matcherServiceLazy is IRemoteClient c)
            {
                this.DisplayNetworkErrors(await c.NetworkCheckAsync(cancellationTokenSource.Token));
            }
        }

        internal void Start(AppTaskBatchProcessor batchProcessor)
        {
            // The returned task is not awaited, so client creation and the health check run
            // alongside the task queue work below; the first gather run awaits the same lazy and
            // so gets the same client.
            this.InitializeMatcherServiceAsync();

            // Finds sync tasks still waiting or in progress and marks each one cancelled as
            // "Superseded." so that only the task queued below remains for this queue and type.
            var jobs = TaskQueueAdministrator.FindTasks(vault, MetadataPredictorApplication.taskQueueId, t => t.Type == MetadataPredictorApplication.taskTypeValueListSync, new[] { MFTaskState.MFTaskStateWaiting, MFTaskState.MFTaskStateInProgress });
            foreach (ApplicationTaskInfo job in jobs)
            {
                batchProcessor.UpdateCancelledJobInTaskQueue(job.ToApplicationTask(), string.Empty, "Superseded.");
            }

            // The first run is scheduled two minutes after start; later runs use the configured
            // interval instead.
            batchProcessor.CreateApplicationTaskSafe(true, MetadataPredictorApplication.taskQueueId, MetadataPredictorApplication.taskTypeValueListSync, null, DateTime.UtcNow.AddMinutes(2));
            addMsg.Invoke("Queuing initial job for 2 minutes before next value list data transmission.", VerbosityOptions.Debug);
        }

        public async System.Threading.Tasks.Task RunTaskAsync(AppTaskBatchProcessor batchProcessor, TaskProcessorJob job)
        {
            this.addMsg.Invoke($"Processing job id {job.AppTaskId} for value list data transmission.", VerbosityOptions.Debug);
            // Attached before the cancellation check and the gather work, so the handler is
            // already in place if either of them throws; it queues the next run UpdateTimeInterval
            // minutes after the moment the job reports completion, e.g. 60 means one hour later.
            job.ProcessingCompleted += (s, op)=>
            {
                batchProcessor.CreateApplicationTaskSafe(true, MetadataPredictorApplication.taskQueueId, MetadataPredictorApplication.taskTypeValueListSync, null, DateTime.UtcNow.AddMinutes(ValueListSyncConfig.UpdateTimeInterval));
            };
            this.addMsg.Invoke($"Queuing next job for {ValueListSyncConfig.UpdateTimeInterval} minutes before next " +
                               "value list data transmission.", VerbosityOptions.Info);
            // Checks the job's own cancellation before it is marked assigned, because the gather
            // step below only watches the synchronizer's token.
            job.ThrowIfCancellationRequested();
            batchProcessor.UpdateTaskAsAssignedToProcessor(job);

            await this.GatherAndTransmitDataAsync(cancellationTokenSource.Token);
        }

        /// <summary>
        /// Works through the mappings in declaration order; later mappings get whatever pattern
        /// budget earlier ones left, so order decides which terms are sent once the limit is
        /// reached.
        /// </summary>
        private async System.Threading.Tasks.Task GatherAndTransmitDataAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Awaiting the lazy here guarantees both the client and the useGrpc flag exist before
            // the send branch.
            var matcherService = await matcherServiceLazy;
            var stopWatch = Stopwatch.StartNew();
            this.addMsg.Invoke("MetadataPredictor is building the cloud data set.", VerbosityOptions.Debug);
            // Maps every value list ID in the vault to its GUID; the whole map goes into either
            // request form, not just the lists used by the mappings.
            ObjTypesAdmin objectTypeAdmins = this.vault.ValueListOperations.GetValueListsAdmin();
            Dictionary<int, string> valueListGuidsById = new Dictionary<int, string>();
            foreach (ObjTypeAdmin objectTypeAdmin in objectTypeAdmins)
                valueListGuidsById.Add(objectTypeAdmin.ObjectType.ID, objectTypeAdmin.ObjectType.GUID);
            this.helper.Init(this.vault);
            // Declarations without a term are dropped because the term is the key that ties
            // gathered items to a suggestion.
            List<MetadataSuggestionDeclaration> list =
                this.structureConfig.Declaration.Suggestions.Where<MetadataSuggestionDeclaration>(
                    i => !string.IsNullOrEmpty(i.Term)).ToList<MetadataSuggestionDeclaration>();
            // Accumulates the patterns to send across all mappings; its values are the same
            // HashSet instances built per mapping, which the merge below relies on when it casts
            // them back.
            Dictionary<string, IEnumerable<TermId>> termIdsByTermsToSend =
                new Dictionary<string, IEnumerable<TermId>>();
            // Holds the patterns of the current mapping only; it is emptied after each mapping has
            // been merged.
            Dictionary<string, HashSet<TermId>> termIdsByTerms =
                new Dictionary<string, HashSet<TermId>>();
            foreach (MetadataSuggestionDeclaration mapping in list)
            {
                // A mapping without a property ID is skipped, because the value list is found
                // through the property definition.
                if (!mapping.PropertyDefId.HasValue)
                {
                    this.addMsg.Invoke("Value list synchronizer skipping mapping (" + mapping.Term +
                                       ") as it is not mapped to a specific property.", VerbosityOptions.Info);
                }
                else
                {
                    PropertyDef propertyDef =
                        this.vault.PropertyDefOperations.GetPropertyDef(mapping.PropertyDefId.Value);
                    if (!propertyDef.BasedOnValueList)
                    {
                        this.addMsg.Invoke($"Value list synchronizer skipping property (ID={propertyDef.ID}) as it is not " +
                                           "based on a value list.", VerbosityOptions.Info);
                    }
                    else
                    {
                        // ID -1 means the property names no usable value list, so there is nothing
                        // to page through.
                        int valueListId = propertyDef.ValueList;
                        if (valueListId == -1)
                        {
                            this.addMsg.Invoke($"Value list synchronizer skipping property (ID={propertyDef.ID}) as it is " +
                                               "configured to use an invalid value list (ID=-1).", VerbosityOptions.Info);
                        }
                        else
                        {
                            // Remaining budget is the pattern limit minus patterns already
                            // collected, e.g. a limit of 5000 with 1200 collected fetches up to
                            // 3800 items; new keys are only added while the count is below the
                            // limit, so this never goes below zero.
                            uint maxNumberOfItemsToRetrieve = this.ValueListSyncConfig.MaxNumberOfPatterns - (uint) termIdsByTermsToSend.Count<KeyValuePair<string, IEnumerable<TermId>>>();
                            this.addMsg.Invoke($"Fetching up to {maxNumberOfItemsToRetrieve} value list items for property " +
                                               $"(ID={propertyDef.ID}).", VerbosityOptions.Info);
                            // Fetches in batches of 1000; a zero budget returns an empty list at
                            // once.
                            List<MFilesAPI.ValueListItem> itemsInBatchingManner = this.GetAllValueListItemsInBatchingManner(mapping, vault, cancellationToken, 1000U, maxNumberOfItemsToRetrieve);
                            this.addMsg.Invoke($"{itemsInBatchingManner.Count()} value list items retrieved for property " +
                                               $"(ID={propertyDef.ID}).", VerbosityOptions.Info);
                            // Only items of lists backed by real objects get their configured
                            // property values added as extra patterns.
                            bool isRealObject = this.vault.ValueListOperations.GetValueList(valueListId).RealObjectType;
                            foreach (MFilesAPI.ValueListItem valueListItem in itemsInBatchingManner)
                            {
                                // Checked per item because each item can cost further vault calls
                                // when property matching is configured.
                                cancellationToken.ThrowIfCancellationRequested();
                                this.AddItemAndPropertiesToSet(termIdsByTerms, vault, valueListItem, isRealObject, mapping.Term);
                            }

                            // Patterns already in the send set gain this mapping's IDs whatever
                            // the limit; new patterns are only added while under the limit, so a
                            // full set still grows its existing entries.
                            foreach (var entry in termIdsByTerms)
                            {
                                if (termIdsByTermsToSend.ContainsKey(entry.Key))
                                {
                                    ((HashSet<TermId>)termIdsByTermsToSend[entry.Key]).UnionWith(entry.Value);
                                }
                                else if (termIdsByTermsToSend.Count < this.ValueListSyncConfig.MaxNumberOfPatterns)
                                {
                                    termIdsByTermsToSend.Add(entry.Key, entry.Value);
                                }
                            }

                            // Clear removes the dictionary entries but not the HashSet objects, so
                            // the sets handed to the send dictionary stay intact for the send and
                            // for later unions.
                            termIdsByTerms.Clear();
                        }
                    }
                }
            }

            // Nothing is sent when no pattern survived, e.g. when every mapping was skipped or
            // every name was shorter than the minimum length.
            if (termIdsByTermsToSend.Count > 0)
            {
                this.addMsg.Invoke("Done building the cloud data set. Sending now.", VerbosityOptions.Debug);
                try
                {
                    this.addMsg.Invoke("Issuing the value list training request.", VerbosityOptions.Info);
                    // Both branches carry the same three parts: the term map, the value list GUID
                    // map and the matching configuration; the gRPC form needs them copied into
                    // generated message types.
                    if (useGrpc)
                    {
                        var request = new CyviRel.ServerBackends.Matcher.Grpc.TrainRequest
                        {
                            Configuration = CreateGrpcConfiguration()
                        };
                        foreach (var pair in termIdsByTermsToSend)
                        {
                            var termIds = new CyviRel.ServerBackends.Matcher.Grpc.TrainRequest.Types.TermIdList();
                            // Each gathered ID pair is copied into a gRPC TermId message; the set
                            // for the term becomes one TermIdList entry.
                            termIds.TermIds.Add(pair.Value.Select(t => new CyviRel.ServerBackends.Matcher.Grpc.TermId { ValueListId = t.ValueListId, ValueListItemId = t.ValueListItemId }));
                            request.TermIdsByTerms.Add(pair.Key, termIds);
                        }
                        valueListGuidsById.ToList()
                            .ForEach(v => request.ValueListGUIDsByValueListIDs.Add(v.Key, v.Value));
                        await matcherService.TrainAsync(request, cancellationToken);
                    }
                    else
                    {
                        // The HTTP form takes the dictionaries as they are, without copying.
                        var termData = new TrainingData
                        {
                            TermIdsByTerms =
                                termIdsByTermsToSend,
                            ValueListGUIDsByValueListIDs =
                                valueListGuidsById,
                            Configuration = this.CreateConfiguration()
                        };
                        await matcherService.TrainAsync(termData, cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while sending, including cancellation during the send, is logged
                    // at Error level and not rethrown; cancellation during gathering happens
                    // before this try block and still propagates.
                    this.addMsg.Invoke($"Error while sending data: {ex.Message}", VerbosityOptions.Error);
                }
            }
            else
            {
                this.addMsg.Invoke("No value list synchronization required.", VerbosityOptions.Info);
            }
        }

        /// <summary>
        /// Builds the matching rules for the HTTP request from the sync configuration; the minimum
        /// length is narrowed to ushort.
        /// </summary>
        private CyviRel.ServerBackends.MatcherClient.Configuration CreateConfiguration()
        {
            return new CyviRel.ServerBackends.MatcherClient.Configuration()
            {
                CharacterWhiteList = this.ValueListSyncConfig.CharacterWhiteList,
                EnableCaseSensitiveMatch = this.ValueListSyncConfig.EnableCaseSensitiveMatch,
                MinPatternLength = (ushort) this.ValueListSyncConfig.MinPatternLength,
                LeftBoundaryWhiteList = this.ValueListSyncConfig.LeftBoundaryWhiteList,
                RightBoundaryWhiteList = this.ValueListSyncConfig.RightBoundaryWhiteList
            };
        }

        /// <summary>
        /// Mirrors CreateConfiguration for gRPC, converting the minimum length the same way and
        /// turning each whitelist element into a string for the repeated fields.
        /// </summary>
        private CyviRel.ServerBackends.Matcher.Grpc.TrainRequest.Types.Configuration CreateGrpcConfiguration()
        {
            var config = new CyviRel.ServerBackends.Matcher.Grpc.TrainRequest.Types.Configuration()
            {
                MinPatternLength = (uint)(ushort)this.ValueListSyncConfig.MinPatternLength,
                EnableCaseSensitiveMatch = this.ValueListSyncConfig.EnableCaseSensitiveMatch,
            };
            config.CharacterWhiteList.AddRange(ValueListSyncConfig.CharacterWhiteList.Select(c => c.ToString()));
            config.LeftBoundaryWhiteList.AddRange(ValueListSyncConfig.LeftBoundaryWhiteList.Select(c => c.ToString()));
            config.RightBoundaryWhiteList.AddRange(ValueListSyncConfig.RightBoundaryWhiteList.Select(c => c.ToString()));
            return config;
        }

        /// <summary>
        /// Collects the item's name and, for object-backed lists, configured property values as
        /// patterns, and records the item's value list and item IDs under each pattern in the given
        /// dictionary.
        /// </summary>
        private void AddItemAndPropertiesToSet(Dictionary<string, HashSet<CyviRel.ServerBackends.MatcherClient.TermId>> termIdsByTerms, MFilesAPI.Vault vault, MFilesAPI.ValueListItem valueListItem, bool isRealObject, string term)
        {
            string str = valueListItem.Name;
            // With case-sensitive matching off, patterns are uppercased with the invariant culture
            // so that matching on the other side can ignore case.
            if (!this.ValueListSyncConfig.EnableCaseSensitiveMatch)
                str = str.ToUpperInvariant();
            List<string> stringList = new List<string>();
            // Names shorter than the minimum length are dropped, e.g. with a minimum of 3 the name
            // "AB" adds no pattern of its own, although its property values may still add some.
            if (str.Count<char>() >= this.ValueListSyncConfig.MinPatternLength)
                stringList.Add(str);

            if (isRealObject)
            {
                List<ValueListSyncConfiguration.PropertyMatching> propertyMatchingList = this.ValueListSyncConfig.MatchOnProperties;
                // The object version is fetched only when property matchings are configured; with
                // none it stays null and the loop below does nothing.
                ObjVer objVer = propertyMatchingList.Count > 0 & isRealObject ? vault.ObjectOperations.GetLatestObjVer(valueListItem.ObjID, false, false) : null;
                foreach (ValueListSyncConfiguration.PropertyMatching propertyMatching in propertyMatchingList)
                {
                    // Only matchings whose term equals the current mapping's term contribute
                    // property values.
                    if (propertyMatching.Term == term)
                    {
                        foreach (ValueListSyncConfiguration.PropertyItem propertyItem in propertyMatching.PropertyData)
                        {
                            PropertyValue property = vault.ObjectPropertyOperations.GetProperty(objVer, propertyItem.Property.ID);
                            stringList.AddRange(this.AddToList(property));
                        }
                    }
                }
            }
            foreach (string key in stringList)
            {
                // A new pattern starts a set holding this item's ID pair; an existing one gets the
                // pair only if no entry already has the same item and list IDs, so an item listed
                // twice for one pattern is stored once.
                if (!termIdsByTerms.ContainsKey(key))
                {
                    HashSet<TermId> termIds = new HashSet<TermId>();
                    TermId termId = new TermId(valueListItem.ID, valueListItem.ValueListID);
                    termIds.Add(termId);
                    termIdsByTerms.Add(key, termIds);
                }
                else
                {
                    HashSet<TermId> existingTermIds = termIdsByTerms[key];
                    if (!existingTermIds.Any<TermId>(item => item.ValueListItemId == valueListItem.ID && item.ValueListId == valueListItem.ValueListID))
                        existingTermIds.Add(new TermId(valueListItem.ID, valueListItem.ValueListID));
                }
            }
        }

        /// <summary>
        /// Turns one property value into patterns with the same case and length rules applied to
        /// item names.
        /// </summary>
        private List<string> AddToList(PropertyValue itemToAdd)
        {
            List<string> stringList = new List<string>();
            // Multi-select lookups contribute each selected item's display value as a separate
            // pattern.
            if (itemToAdd.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
            {
                foreach (Lookup valueAsLookup in itemToAdd.Value.GetValueAsLookups())
                {
                    if (!this.ValueListSyncConfig.EnableCaseSensitiveMatch)
                        valueAsLookup.DisplayValue = valueAsLookup.DisplayValue.ToUpperInvariant();
                    if (valueAsLookup.DisplayValue.Length >= this.ValueListSyncConfig.MinPatternLength)
                        stringList.Add(valueAsLookup.DisplayValue);
                }
            }
            else
            {
                // Other types use the display text split on CRLF, empty pieces removed; e.g.
                // "Acme\r\nAcme Ltd" with a minimum length of 5 and case-insensitive matching
                // yields only "ACME LTD".
                foreach (string str in itemToAdd.TypedValue.DisplayValue.Split(new string[1]
                {
          "\r\n"
                }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string pattern = str;
                    if (!this.ValueListSyncConfig.EnableCaseSensitiveMatch)
                        pattern = pattern.ToUpperInvariant();
                    if (pattern.Length >= this.ValueListSyncConfig.MinPatternLength)
                        stringList.Add(pattern);
                }
            }
            return stringList;
        }

        /// <summary>
        /// Pages a value list in ascending ID order, each call starting after the largest ID seen
        /// so far, until the source runs dry or the item limit is hit.
        /// </summary>
        private List<MFilesAPI.ValueListItem> GetAllValueListItemsInBatchingManner(CyviRel.Extensibility.IntelligenceServices.MetadataSuggestionDeclaration mapping, MFilesAPI.Vault vault, CancellationToken cancellationToken, uint batchSize, uint maxNumberOfItemsToRetrieve)
        {
            if (maxNumberOfItemsToRetrieve == 0U)
                return new List<MFilesAPI.ValueListItem>();
            // The value list is looked up again from the property definition, and -1 again yields
            // an empty result.
            int valueList = vault.PropertyDefOperations.GetPropertyDef(mapping.PropertyDefId.Value).ValueList;
            List<MFilesAPI.ValueListItem> items = new List<MFilesAPI.ValueListItem>();
            uint biggestIdInPreviousBatch = 0;
            uint biggestIdInBatch = 0;
            bool lastBatchReached = false;
            if (valueList == -1)
                return items;
            bool useSearchConditions;
            // Any error while deciding whether to filter falls back to plain unfiltered paging
            // rather than failing the run.
            try
            {
                useSearchConditions = this.ShouldSearchConditionsBeUsed(mapping, vault, valueList);
            }
            catch (Exception)
            {
                useSearchConditions = false;
            }
            MFilesAPI.SearchConditions searchConditions = null;
            if (useSearchConditions)
            {
                // The filter keeps items that are not deleted and whose status-changed timestamp
                // is at most MinDaysSinceUsage days old, e.g. 30 gives a cutoff 30 days before now
                // in local time.
                searchConditions = new SearchConditionsClass();
                MFilesAPI.SearchCondition notDeletedCondition = new SearchConditionClass();
                notDeletedCondition.ConditionType = MFConditionType.MFConditionTypeEqual;
                notDeletedCondition.Expression.SetStatusValueExpression(MFilesAPI.MFStatusType.MFStatusTypeDeleted, null);
                notDeletedCondition.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
                searchConditions.Add(-1, notDeletedCondition);
                MFilesAPI.SearchCondition recentlyReferencedCondition = new SearchConditionClass();
                recentlyReferencedCondition.ConditionType = MFConditionType.MFConditionTypeGreaterThanOrEqual;
                recentlyReferencedCondition.Expression.SetPropertyValueExpression((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStatusChanged, MFParentChildBehavior.MFParentChildBehaviorNone, null);
                recentlyReferencedCondition.TypedValue.SetValue(MFDataType.MFDatatypeTimestamp, DateTime.Now.AddDays(-1 * this.ValueListSyncConfig.MinDaysSinceUsage));
                searchConditions.Add(-1, recentlyReferencedCondition);
            }
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The last batch is shrunk to fit the limit, e.g. 3500 items, batch 1000 and limit
                // 3800 give a batch of 300; the reduced size is kept for any later pass.
                if ((long) items.Count<MFilesAPI.ValueListItem>() + batchSize > maxNumberOfItemsToRetrieve)
                    batchSize = maxNumberOfItemsToRetrieve - (uint) items.Count<MFilesAPI.ValueListItem>();
                if (batchSize > 0U)
                {
                    // Both calls receive the same start ID and size; the filtered call also takes
                    // the search conditions.
                    MFilesAPI.ValueListItems valueListItems = useSearchConditions ? this.GetValueListItemsBatchUsingConditions(vault, valueList, biggestIdInPreviousBatch, batchSize, searchConditions) : this.GetValueListItemsBatch(vault, valueList, biggestIdInPreviousBatch, batchSize);
                    foreach (MFilesAPI.ValueListItem valueListItem in valueListItems)
                        items.Add(valueListItem);
                    if (items.Any<MFilesAPI.ValueListItem>())
                        biggestIdInBatch = uint.Parse(items.Last<MFilesAPI.ValueListItem>().ID.ToString());
                }
                // Paging stops when a batch moves the last seen ID no further, which also covers
                // an empty first batch, since both IDs stay 0. It also stops once the
                // limit is reached. Otherwise the next call starts after the largest ID returned
                // so far.
                if (biggestIdInPreviousBatch == biggestIdInBatch || (uint) items.Count<MFilesAPI.ValueListItem>() >= maxNumberOfItemsToRetrieve)
                    lastBatchReached = true;
                else
                    biggestIdInPreviousBatch = biggestIdInBatch;
            }
            while (!lastBatchReached);
            return items;
        }

        /// <summary>
        /// Plain paging: up to batchSize items of the list, starting after the given ID.
        /// </summary>
        private MFilesAPI.ValueListItems GetValueListItemsBatch(MFilesAPI.Vault vault, int valueListId, uint biggestIdInPreviousBatch, uint batchSize)
        {
            return vault.ValueListItemOperations.GetValueListItemsInIdOrder(valueListId, biggestIdInPreviousBatch, batchSize);
        }

        /// <summary>
        /// Filtered paging: up to batchSize items of the list referenced by objects matching the
        /// given conditions, starting after the given ID.
        /// </summary>
        private MFilesAPI.ValueListItems GetValueListItemsBatchUsingConditions(
          MFilesAPI.Vault vault,
          int valueListId,
          uint biggestIdInPreviousBatch,
          uint batchSize,
          MFilesAPI.SearchConditions searchConditions)
        {
            return vault.ValueListItemOperations.GetReferencedValueListItemsInIdOrder(valueListId, biggestIdInPreviousBatch, batchSize, searchConditions);
        }

        /// <summary>
        /// True only when the server supports searching referenced items, MinDaysSinceUsage is
        /// above zero, and at least one searchable property links to the list; a specific-property
        /// mapping counts only its own property, other modes ask the helper for every searchable
        /// property of the list.
        /// </summary>
        private bool ShouldSearchConditionsBeUsed(
          MetadataSuggestionDeclaration mapping,
          MFilesAPI.Vault vault,
          int valueListId)
        {
            bool referencedItemSearchSupported = vault.SessionInfo.ServerVaultCapabilities.SearchReferencedValueListItemsSupported;
            bool usageFilterConfigured = this.ValueListSyncConfig.MinDaysSinceUsage > 0;
            HashSet<int> searchablePropertyDefIds = null;
            if (referencedItemSearchSupported && usageFilterConfigured)
            {
                if (mapping.Mode == CyviRel.Extensibility.Terminologies.TermMode.SpecificPropertyMode)
                {
                    if (mapping.PropertyDefId.HasValue && this.helper.IsPropertyDefSearchable(mapping.PropertyDefId.Value))
                        searchablePropertyDefIds = new HashSet<int>()
            {
              mapping.PropertyDefId.Value
            };
                }
                else
                    searchablePropertyDefIds = this.helper.GetSearchablePropertyDefIds(valueListId);
            }
            return searchablePropertyDefIds != null && searchablePropertyDefIds.Count > 0;
        }

        /// <summary>
        /// A system error is logged alone at Error level; otherwise the report lists DNS and test
        /// request results, adding the ping line only when the test request failed.
        /// </summary>
        private void DisplayNetworkErrors(NetworkTestResults result)
        {
            if (!string.IsNullOrEmpty(result.SystemError))
            {
                this.addMsg($"Matcher Health Status: {result.SystemError}",
                    VerbosityOptions.Error);
            }
            else
            {
                StringBuilder logMessage = new StringBuilder();
                logMessage.AppendLine("Matcher Health Status:");

                if (result.RequestStatus != "OK")
                {
                    logMessage.AppendLine($"Internet Ping: {result.PingStatus}" +
                        (result.PingRoundtripTime == 0 ? "" : $". Time: {result.PingRoundtripTime} ms."));
                }

                logMessage.AppendLine($"M-Files Host Lookup: {result.DnsStatus}");
                logMessage.AppendLine($"M-Files Test Response: {result.RequestStatus}");

                VerbosityOptions verbosity = VerbosityOptions.Debug;

                // Any status other than "OK" raises the level to Error; with all checks passing, a
                // ping round trip over 500 ms gives Warning, e.g. 620 ms, and anything else stays
                // at Debug.
                if (result.PingStatus != "OK" || result.DnsStatus != "OK" || result.RequestStatus != "OK")
                {
                    verbosity = VerbosityOptions.Error;

                }
                else if (result.PingRoundtripTime > 500)
                {
                    verbosity = VerbosityOptions.Warning;
                }

                this.addMsg(logMessage.ToString(), verbosity);
            }
        }

        /// <summary>Finalizes an instance of the <see cref="T:CyviRel.SmartMetadata.ValueListSynchronizer" /> class.</summary>
        ~ValueListSynchronizer() => this.Dispose(false);

        /// <summary>Disposes the object.</summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing; the finalizer path only sets that
        /// flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
                return;
            if (disposing)
            {
                this.addMsg.Invoke("Cancelling value list synchronization task.", VerbosityOptions.Info);

                // Cancelling first lets a gather run in progress stop at its next check before the
                // source is disposed.
                this.cancellationTokenSource?.Cancel();
                this.cancellationTokenSource?.Dispose();
                
                // The client is disposed only when the lazy reports it as created, so a client
                // that was never built is not built just to be disposed.
                if (this.matcherServiceLazy.IsValueCreated)
                    (this.matcherServiceLazy.GetAwaiter().GetResult() as IDisposable)?.Dispose();
            }
            this.disposed = true;
        }
    }
}
