/*
 * Turns a chat turn's client context into an OData filter for the semantic index, runs the index
 * search through the LLM client, and maps the hits into SearchToolResponse results. SearchAsync
 * calls BuildFilters, which picks a route by context mode (selected objects, search results, or
 * the current view or folder) and ANDs the vault's ACL filter onto it. Folder routes walk the
 * parent folders with a FolderFilterAccumulator that gathers both filter fragments and the raw
 * vault search conditions. If a view's conditions cannot be translated, FinalizeFolderFilters
 * instead runs the gathered conditions in the vault and filters on the object IDs they return.
 * Most routes end in GetFiltersForObjects, which turns object lists into ID, external-repository
 * and value-list path clauses, and any exception during filter building or searching is logged and
 * yields an empty result list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Azure.Search.Documents;
using CyviRel.Aino.Client;
using CyviRel.Aino.Exceptions;
using CyviRel.Aino.Helpers;
using CyviRel.Aino.Model.VaultExtensions;
using CyviRel.Aino.Model.Extensions;
using CyviRel.ServerBackends;
using CyviRel.ServerBackends.Llm.Client.Chat;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.SemanticIndexing.Models;

using ILogger = SolviVio.Configuration.Logging.ILogger;
using SearchCondition = MFilesAPI.SearchCondition;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Threading;
using CyviRel.Grpc;
using CyviRel.Aino.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using static CyviRel.Aino.Chat.SemanticIndexingMetadataFields;

namespace CyviRel.Aino.Chat
{
    /// <summary>
    /// Holds one vault and one LLM client for its lifetime; the object type cache in
    /// objectTypesById lives as long as the instance, so reusing an instance avoids repeated object
    /// type lookups.
    /// </summary>
    public class Search
    {
        /// <summary>
        /// Supplies both the index settings, which list the indexed fields, and the index search
        /// itself.
        /// </summary>
        private readonly AinoLlmClient llmService;
        private readonly ILogger logger;
        /// <summary>
        /// Used for access checks on external hits, view and property definition lookups, pinboard
        /// reads, and fallback searches that turn conditions into object ID lists.
        /// </summary>
        private readonly MFilesAPI.IVault vault;

        /// <summary>
        /// Filled lazily by GetFiltersForObjects; entries are never removed, so a type looked up
        /// once keeps its cached definition for the rest of this instance's life.
        /// </summary>
        private readonly Dictionary<int, ObjType> objectTypesById = new Dictionary<int, ObjType>();
        private const int DefaultResultsCount = 10;

        /// <summary>
        /// The operator tokens are read through to ODataFiltersUtils on each access, so every
        /// filter built here uses that helper's syntax.
        /// </summary>
        private static string AndOperator => CyviRel.Aino.Helpers.ODataFiltersUtils.AndOperator;
        private static string OrOperator => CyviRel.Aino.Helpers.ODataFiltersUtils.OrOperator;
        private static string EqOperator => CyviRel.Aino.Helpers.ODataFiltersUtils.EqOperator;
        private static string SearchInOperator => CyviRel.Aino.Helpers.ODataFiltersUtils.SearchInOperator;
        private static string AnyOperator => CyviRel.Aino.Helpers.ODataFiltersUtils.AnyOperator;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="llmService"></param>
        public Search(MFilesAPI.IVault vault, AinoLlmClient llmService)
        {
            this.vault = vault;
            this.llmService = llmService;
            this.logger = LogManager.GetLogger(typeof(Search));
        }

        /// <summary>
        /// Settings are fetched before the try, so a failure there propagates to the caller.
        /// Everything after it, including filter building, the index call and a cancellation raised
        /// inside the try, is caught, logged, and answered with the results collected so far.
        /// </summary>
        public async Task<SearchToolResponse> SearchAsync(
            string query,
            ChatTurnContext chatRequestContext,
            ChatResponseContext chatResponseContext,
            int resultsCount,
            System.Threading.CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();

            var searchResponse = new SearchToolResponse
            {
                SearchResults = new List<SearchResult>()
            };

            // Only settings fields with the metadata/ prefix are passed on, so
            // GetFiltersForObjects can check whether metadata/vl is indexed before emitting path
            // clauses. Null settings or null fields give an empty list.
            var settings = await this.llmService.GetSettingsAsync(cancellationToken);
            var fields = settings?.Fields?.Where(x => x.StartsWith("metadata/")) ?? Array.Empty<string>();

            try
            {
                // A blank query becomes "*", which Azure AI Search treats as match-all, so a
                // question that relies only on context still returns filtered hits. BuildFilters
                // runs inside this try, so its ArgumentException or FilterStringCreationException
                // skips the search entirely.
                var searchRequest = new SearchRequest
                {
                    Query = string.IsNullOrWhiteSpace(query) ? "*" : query,
                    Filter = BuildFilters(chatRequestContext, fields),
                    Size = resultsCount
                };

                var indexResponse = await llmService.SearchAsync(searchRequest, cancellationToken);

                searchResponse.SearchTime = indexResponse.SearchTime;

                // A null Responses list leaves SearchResults empty, while SearchTime has already
                // been copied.
                if (indexResponse.Responses != null)
                {
                    logger.Info($"Search returned {indexResponse.Responses.Count} results.");

                    // i is the hit's position in the index response, so labels keep the original
                    // ranking even when inaccessible hits are skipped: with three hits and the
                    // second dropped, the labels are "Id: 1" and "Id: 3".
                    foreach (var (response, i) in indexResponse.Responses.Select((response, i) => (response, i)))
                    {
                        // A missing or non-numeric ObjectId becomes 0 instead of discarding the
                        // hit.
                        if (!int.TryParse(response.ObjectId, out int objectId))
                        {
                            objectId = 0;
                        }

                        bool isAccessibleObject = true;
                        // Only hits that carry an external repository object ID are checked
                        // against the vault; managed hits are added without a vault call.
                        if (!string.IsNullOrWhiteSpace(response.ExternalRepositoryObjectId))
                        {
                            // External repository "-1" maps to an empty name, and the external
                            // object ID gains the "file!" prefix unless it already has it, so
                            // "abc" becomes "file!abc". GetFiltersForObjects strips the same
                            // prefix when it builds filters.
                            var objVerNew = new ObjVerClass()
                            {
                                ID = objectId,
                                Type = int.Parse(response.ObjectType ?? "0"),
                                ExternalRepositoryName = response.ExternalRepository == "-1" ? "" : response.ExternalRepository ?? "",
                                ExternalRepositoryObjectID = string.IsNullOrWhiteSpace(response.ExternalRepositoryObjectId) ? string.Empty :
                                                             response.ExternalRepositoryObjectId.StartsWith("file!") ? response.ExternalRepositoryObjectId :
                                                             "file!" + response.ExternalRepositoryObjectId
                            };

                            try
                            {
                                // The returned info is not used; only whether the call throws
                                // matters. If fetching the object's info fails for any reason, the
                                // hit is dropped.
                                vault.ObjectOperations.GetObjectInfoEx(objVerNew, true, true, false);
                            }
                            catch(Exception ex)
                            {
                                isAccessibleObject = false;
                            }
                        }

                        // Object exists (doesnt throw exception when trying to access) then add it

                        if (isAccessibleObject)
                        {
                            // The ObjVer repeats the mapping used for the access check, so both
                            // refer to the same object. A FileId that is null or "-1" becomes -1.
                            searchResponse.SearchResults.Add(
                            new SearchResult
                            {
                                ResultLabel = $"Id: {i + 1}",
                                Title = response.Title ?? "",
                                Contents = response.Snippet ?? "",
                                Score = response.Confidence,
                                ObjVer = new CyviRel.ServerBackends.Common.Model.ObjVer()
                                {
                                    Id = objectId,
                                    Type = int.Parse(response.ObjectType ?? "0"),
                                    ExternalRepositoryName = response.ExternalRepository == "-1" ? "" : response.ExternalRepository ?? "",
                                    ExternalRepositoryObjectId = string.IsNullOrWhiteSpace(response.ExternalRepositoryObjectId) ? string.Empty :
                                                                 response.ExternalRepositoryObjectId.StartsWith("file!") ? response.ExternalRepositoryObjectId :
                                                                 "file!" + response.ExternalRepositoryObjectId
                                },
                                ObjectFile = new CyviRel.ServerBackends.Common.Model.ObjectFile
                                {
                                    Id = response.FileId == null || response.FileId == "-1" ? -1 : int.Parse(response.FileId)
                                }
                            }
                        );
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning rather than rethrown, so the caller receives a valid
                // response holding whatever results were added before the failure.
                logger?.Warn(ex, $"Could not perform search: {ex.Message}");
            }

            // Set on both the success and the failure path.
            searchResponse.ResultType = SearchToolResponse.SearchResultType.Chunk;
            sw.Stop();
            logger.Debug($"SearchAsync runtime (ms): {sw.ElapsedMilliseconds}");

            return searchResponse;
        }

        /// <summary>
        /// Builds a metadata_text clause from entity values extracted from the question. Only the
        /// keys person_name, business_entity and document_class with non-blank values count, and
        /// other keys are ignored. The values are joined with commas in dictionary order and passed
        /// to SearchInOperator; for values "X" and "Y" the list inside is "X,Y". Null input, or no
        /// usable entries, returns an empty string.
        /// </summary>
        private string BuildMetadataExpression(Dictionary<string, string> candidateFilters)
        {
            var metadataExpressionStopwatch = Stopwatch.StartNew();

            if (candidateFilters == null)
            {
                return string.Empty;
            }

            logger.Info($"Creating a metadata search expression.");

            var delimiter = ",";
            var metaDataEntities = candidateFilters.Where(keyValueEntry => new[] { "person_name", "business_entity", "document_class" }.Contains(keyValueEntry.Key) && !string.IsNullOrWhiteSpace(keyValueEntry.Value)).Select(keyValueEntry => keyValueEntry.Value);

            if (!metaDataEntities.Any())
            {
                logger.Debug($"No metadata entities were found.");

                return string.Empty;
            }

            var extractedEntities = string.Join(delimiter, metaDataEntities);

            var expression = $"(metadata_text:({SearchInOperator}({extractedEntities}, {delimiter})))";

            metadataExpressionStopwatch.Stop();
            logger.Debug($"BuildMetadataExpression runtime (ms): {metadataExpressionStopwatch.ElapsedMilliseconds}");

            logger.Debug($"Metadata search expression created.");

            return expression;
        }

        /// <summary>
        /// Create Azure AI Filters
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        internal string BuildFilters(ChatTurnContext context, IEnumerable<string> fieldList)
        {
            // Each context route must produce a non-empty filter or an ArgumentException is
            // thrown, which SearchAsync turns into an empty result list. Only NoContext, or an
            // unrecognised mode, continues with no context filter.
            logger.Debug($"Generating object filters.");

            var sw = Stopwatch.StartNew();
            // Used only to label the timing log.
            string filterFuncType;

            string filters = "";

            switch (context.ContextMode)
            {
                case ClientSideContextMode.SelectedObjects:
                    filters = GetFiltersForSelection(context, fieldList);
                    if (String.IsNullOrEmpty(filters))
                        throw new ArgumentException("Could not get valid filters for selection.");
                    filterFuncType = "GetFiltersForSelection";
                    break;
                case ClientSideContextMode.SearchResults:
                    filters = GetFiltersForSearchResults(context, fieldList);
                    if (String.IsNullOrEmpty(filters))
                        throw new ArgumentException("Could not get valid filters for search result.");
                    filterFuncType = "GetFiltersForSearchResults";
                    break;
                case ClientSideContextMode.ViewOrFolder:
                    filters = GetFiltersForFolders(context, fieldList);
                    if (String.IsNullOrEmpty(filters))
                        throw new ArgumentException("Could not get valid filters for folder.");
                    filterFuncType = "GetFiltersForFolder";
                    break;
                case ClientSideContextMode.NoContext:
                default:
                    filterFuncType = "None";
                    break;
            }

            // With context filter F and ACL filter A the result is "(F) and A" using AndOperator.
            // With no context filter it is A alone, with no ACL filter F is unchanged, and both
            // empty gives an empty filter.
            var aclFilters= AclFiltersUtils.GetAclFilters(vault);
            if (!string.IsNullOrWhiteSpace(aclFilters))
            {
                if (string.IsNullOrWhiteSpace(filters))
                {
                    filters = aclFilters;
                }
                else
                {
                    filters = $"({filters}) {AndOperator} {aclFilters}";
                }
            }

            sw.Stop();
            logger.Debug($"BuildFilters, {filterFuncType}, runtime (ms): {sw.ElapsedMilliseconds}");
            logger.Trace($"Resulting filter: {filters}");

            return filters;
        }

        /// <summary>
        /// View and property folders also use the parent folder chain, while external repository
        /// and traditional folders depend only on the current folder. Any other folder type throws
        /// NotImplementedException.
        /// </summary>
        private string GetFiltersForFolders(ChatTurnContext context, IEnumerable<string> fieldList)
        {
            var currentFolder = context.FolderContext;

            switch (currentFolder.FolderType)
            {
                case MFFolderDefType.MFFolderDefTypeView:
                    return GetFiltersForViewContext(context, fieldList);
                case MFFolderDefType.MFFolderDefTypeProperty:
                    return GetFiltersForPropertyFolder(context, fieldList);

                case MFFolderDefType.MFFolderDefTypeExternalRepository:
                    return GetFiltersForExternalRepository(currentFolder);

                // if its traditional folder, need to filter on vl path.
                case MFFolderDefType.MFFolderDefTypeTraditional:
                    return GetFiltersForTraditionalFolder(currentFolder);

                default:
                    throw new NotImplementedException("Unsupported folder type.");
            }
        }

        /// <summary>
        /// Returns an empty string for a missing or empty selection, which makes BuildFilters
        /// throw. Passes includeMetadataForFileObjects as true, so a selected object that can have
        /// files is matched both by its ID and by its value-list path clause.
        /// </summary>
        private string GetFiltersForSelection(ChatTurnContext context, IEnumerable<string> fieldList)
        {
            if (context.SelectedObjectContext?.SelectedObjectInfo?.Any() != true)
            {
                return String.Empty;
            }

            var objectDatas = context.SelectedObjectContext?.SelectedObjectInfo;

            return GetFiltersForObjects(objectDatas, fieldList, true);
        }

        /// <summary>
        /// Returns an empty string when the view has no conditions or when translation fails. On a
        /// translation failure it sets TranslationFailed so FinalizeFolderFilters takes the
        /// vault-search fallback. All exceptions, including the non-view case below, are logged and
        /// rethrown as FilterStringCreationException.
        /// </summary>
        private string GetFiltersForView(FolderInfoData folderContextData, IEnumerable<string> fieldList, FolderFilterAccumulator accumulator)
        {
            try
            {
                if (folderContextData.FolderType == MFFolderDefType.MFFolderDefTypeView)
                {
                    var stopwatchView = System.Diagnostics.Stopwatch.StartNew();
                    logger?.Trace($"Getting view from server...");

                    // The pinboard view lists the objects pinned by the current user.
                    if (folderContextData.ViewData.Id == 22)
                    {
                        var pinnedObjects = new List<ObjectData>();
                        // Pinboard entries are stored as named values; each value is a JSON string
                        // whose targetID is itself JSON, so two deserializations are needed per
                        // entry.
                        var pinboardItems = this.vault.NamedValueStorageOperations.GetNamedValues((MFNamedValueType)9, "M-Files.Users.Pinboard.Items");

                        foreach (var name in pinboardItems.Names.Cast<string>())
                        {
                            var pinboardItem = JsonConvert.DeserializeObject<PinboardItem>(
                                (string)pinboardItems[name],
                                new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });

                            // Only object and unmanaged targets become filter entries; FolderDefs
                            // and Unspecified entries are skipped.
                            if (pinboardItem.TargetType == PinTargetType.Object || pinboardItem.TargetType == PinTargetType.Unmanaged)
                            {
                                var pinnedObjectId = JsonConvert.DeserializeObject<PinboardItemObjectId>(
                                    pinboardItem.TargetId,
                                    new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });

                                pinnedObjects.Add(new ObjectData
                                {
                                    Type = pinnedObjectId.ObjType,
                                    Id = pinnedObjectId.Id,
                                    ExternalRepositoryName = pinnedObjectId.ExternalSystem,
                                    ExternalRepositoryObjectId = pinnedObjectId.ExternalId
                                });
                            }
                        }

                        var pinboardFilter = GetFiltersForObjects(pinnedObjects, fieldList, false);
                        if (!string.IsNullOrEmpty(pinboardFilter))
                        {
                            // Stored as index-only because pinned objects have no vault search
                            // condition; FinalizeFolderFilters keeps it even when it falls back to
                            // running the combined conditions.
                            accumulator.IndexOnlyFragments.Add(pinboardFilter);
                        }

                        // May be empty when nothing usable is pinned; callers then drop the
                        // fragment.
                        return pinboardFilter;
                    }

                    // A normal view's definition is fetched from the vault on each call; it is not
                    // cached.
                    var view = this.vault.ViewOperations.GetView(folderContextData.ViewData.Id);
                    stopwatchView.Stop();
                    logger?.Trace($"Got view from server in {stopwatchView.ElapsedMilliseconds}ms.");

                    SearchConditions searchConditions = view.SearchConditions;

                    // Pinboard and root don't have search conditions.
                    if (searchConditions.Count == 0)
                    {
                        return string.Empty;
                    }

                    // The conditions are recorded whether or not translation succeeds, so a
                    // failure at this or any other level can rerun the full set, including this
                    // view's, in the vault.
                    var translated = CyviRel.Aino.Helpers.SearchConditionsUtils.TryGetAzureAiFilterString(searchConditions, fieldList, vault, out string filter);

                    foreach (var searchCondition in searchConditions.Cast<SearchCondition>().ToList())
                    {
                        accumulator.CombinedConditions.Add(-1, searchCondition);
                    }

                    if (translated)
                    {
                        return filter;
                    }

                    // The empty return is not kept as a fragment; the flag alone steers
                    // FinalizeFolderFilters to the fallback.
                    accumulator.TranslationFailed = true;
                    return string.Empty;
                }
                else
                {
                    throw new FilterStringCreationException($"Folder type {folderContextData.FolderType} is not a view.");
                }
            }
            catch (Exception ex)
            {
                logger?.Error(ex);
                throw new FilterStringCreationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// A folder listing sent by the client takes precedence: the listed objects are filtered
        /// directly and the view definition is never read. Otherwise the parent folder fragments
        /// and this view's fragment are parenthesized and ANDed.
        /// </summary>
        private string GetFiltersForViewContext(ChatTurnContext context, IEnumerable<string> fieldList)
        {
            var currentFolder = context.FolderContext;
            if (currentFolder.FolderListingObjectInfo?.Any() == true)
            {
                return GetFiltersForObjects(currentFolder.FolderListingObjectInfo, fieldList);
            }

            var accumulator = new FolderFilterAccumulator();
            var filters = GetFiltersForParentFolders(context, fieldList, accumulator, out var view, out int nextLevel);

            string thisFolderFilters = GetFiltersForView(currentFolder, fieldList, accumulator);
            if (!string.IsNullOrEmpty(thisFolderFilters))
            {
                filters.Add(thisFolderFilters);
            }

            return FinalizeFolderFilters(accumulator, filters, fieldList, wrapFragments: true);
        }

        /// <summary>
        /// Walks the parent chain in list order, tracking the most recent view in view and the
        /// grouping level index in levelIndex. Each view resets the level to 1 and each property
        /// folder advances it, so for parents [view, property A, property B] A uses Levels[1], B
        /// uses Levels[2], and nextLevel is 3. Empty fragments from views and external folders are
        /// dropped, but empty ones from property folders are kept, so FinalizeFolderFilters rejects
        /// the chain when no fallback applies.
        /// </summary>
        private List<string> GetFiltersForParentFolders(
            ChatTurnContext context,
            IEnumerable<string> fieldList,
            FolderFilterAccumulator accumulator,
            out View view,
            out int nextLevel)
        {
            var filters = new List<string>();
            var levelIndex = 1;
            view = null;

            if (context.FolderContext.ParentFolders != null)
            {
                for (var i = 0; i < context.FolderContext.ParentFolders.Count; i++)
                {
                    var folder = context.FolderContext.ParentFolders[i];
                    var folderFilter = GetFilterForParentFolder(folder, fieldList, accumulator, ref view, ref levelIndex);
                    if (!string.IsNullOrEmpty(folderFilter) || folder.FolderType == MFFolderDefType.MFFolderDefTypeProperty)
                    {
                        filters.Add(folderFilter);
                    }
                }
            }

            nextLevel = levelIndex;
            return filters;
        }

        /// <summary>
        /// Handles one parent folder and updates view and levelIndex by reference for the next one.
        /// A property folder reads its grouping level from the view seen earlier in the chain.
        /// Traditional and other folder types throw NotImplementedException.
        /// </summary>
        private string GetFilterForParentFolder(
            FolderInfoData folder,
            IEnumerable<string> fieldList,
            FolderFilterAccumulator accumulator,
            ref View view,
            ref int levelIndex)
        {
            if (folder.FolderType == MFFolderDefType.MFFolderDefTypeView)
            {
                view = this.vault.ViewOperations.GetView(folder.ViewData.Id);
                levelIndex = 1; // first group folder after the view
                return GetFiltersForView(folder, fieldList, accumulator);
            }

            if (folder.FolderType == MFFolderDefType.MFFolderDefTypeProperty)
            {
                var filter = GetFilterForGroupingLevel(view.Levels[levelIndex], folder.PropertyData, fieldList, accumulator);
                levelIndex += 1;
                return filter;
            }

            if (folder.FolderType == MFFolderDefType.MFFolderDefTypeExternalRepository)
            {
                var filter = GetFiltersForExternalRepository(folder);
                // External repository filters cannot be expressed as vault conditions, so they are
                // also kept as index-only fragments for the fallback path.
                accumulator.IndexOnlyFragments.Add(filter);
                return filter;
            }

            throw new NotImplementedException("Unsupported folder type.");
        }

        /// <summary>
        /// If the level has its own conditions, those are used and the folder's property value is
        /// ignored. Otherwise an Equal condition is built from the level's expression and the
        /// folder's value. In both cases the conditions are recorded in the accumulator for a
        /// possible fallback search.
        /// </summary>
        private string GetFilterForGroupingLevel(
            ExpressionEx level,
            CyviRel.Grpc.TypedValue propertyData,
            IEnumerable<string> fieldList,
            FolderFilterAccumulator accumulator)
        {
            if (level.Conditions.Count > 0)
            {
                var filter = CyviRel.Aino.Helpers.SearchConditionsUtils.GetODataFilter(level.Conditions.Cast<SearchCondition>(), fieldList, vault);
                foreach (var searchCondition in level.Conditions.Cast<SearchCondition>().ToList())
                {
                    accumulator.CombinedConditions.Add(-1, searchCondition);
                }

                return filter;
            }

            var searchConditionForLevel = new SearchConditionClass
            {
                Expression = GetGroupingLevelExpression(level, propertyData),
                TypedValue = propertyData.ToCyviRelApi(),
                ConditionType = MFConditionType.MFConditionTypeEqual
            };

            var stringFilterFromLevel = CyviRel.Aino.Helpers.SearchConditionsUtils.GetODataFilter(new[] { searchConditionForLevel }, fieldList, vault);
            accumulator.CombinedConditions.Add(-1, searchConditionForLevel);

            return stringFilterFromLevel;
        }

        /// <summary>
        /// Lookup levels keep the original expression, and so do levels whose data type reads as
        /// uninitialized. Other levels also keep it when the property definition's data type
        /// matches the folder value's type. Otherwise a plain property-value expression on the same
        /// property definition is built with no parent-child behavior, and the level's data
        /// function is copied onto it.
        /// </summary>
        private Expression GetGroupingLevelExpression(ExpressionEx level, CyviRel.Grpc.TypedValue propertyData)
        {
            var dataType = MFDataType.MFDatatypeUninitialized;
            try
            {
                // If reading the data type throws a COMException, the default stays uninitialized
                // and the original expression is returned below.
                dataType = level.Expression.DataTypedValueDatatype;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Ignore COMException and keep default dataType.
            }

            if (dataType == MFDataType.MFDatatypeLookup || dataType == MFDataType.MFDatatypeUninitialized)
            {
                return level.Expression;
            }

            var propertyDefId = level.Expression.DataPropertyValuePropertyDef;
            if (vault.PropertyDefOperations.GetPropertyDef(propertyDefId).DataType == propertyData.Type.ToCyviRelApi())
            {
                return level.Expression;
            }

            var newExpression = new Expression();
            newExpression.SetPropertyValueExpression(
                level.Expression.DataPropertyValuePropertyDef,
                MFParentChildBehavior.MFParentChildBehaviorNone,
                null);
            newExpression.DataPropertyValueDataFunction = level.Expression.DataPropertyValueDataFunction;
            return newExpression;
        }

        /// <summary>
        /// A property folder needs a view among its parents to find its grouping level; without one
        /// an ArgumentException is thrown. The current folder uses the level index that
        /// GetFiltersForParentFolders returns after the last parent.
        /// </summary>
        private string GetFiltersForPropertyFolder(ChatTurnContext context, IEnumerable<string> fieldList)
        {
            var accumulator = new FolderFilterAccumulator();
            var filters = GetFiltersForParentFolders(context, fieldList, accumulator, out var parentView, out int nextLevel);

            if (parentView == null)
            {
                throw new ArgumentException("Parent folders were not supplied.");
            }

            var currentFolder = context.FolderContext;
            filters.Add(GetFilterForGroupingLevel(parentView.Levels[nextLevel], currentFolder.PropertyData, fieldList, accumulator));

            return FinalizeFolderFilters(accumulator, filters, fieldList, wrapFragments: true);
        }

        /// <summary>
        /// Without a translation failure the fragments are used as they are, but any blank one
        /// empties the whole result. After a failure the fragments are discarded: the accumulated
        /// conditions are run in the vault, turned into an object ID filter, and joined by the
        /// index-only fragments. Pieces are ANDed, so ["a", "b"] with wrapping gives "(a) and (b)"
        /// in AndOperator syntax, while a single piece is returned unwrapped.
        /// </summary>
        private string FinalizeFolderFilters(
            FolderFilterAccumulator accumulator,
            List<string> fragments,
            IEnumerable<string> fieldList,
            bool wrapFragments)
        {
            List<string> pieces;
            if (accumulator.TranslationFailed)
            {
                var combinedConditionsFilter = accumulator.CombinedConditions.Count > 0
                    ? GetFiltersForCombinedConditions(accumulator.CombinedConditions, fieldList)
                    : string.Empty;

                // Conditions that exist but match no objects mean nothing can satisfy the folder,
                // so an empty filter is returned for BuildFilters to reject.
                if (accumulator.CombinedConditions.Count > 0 && string.IsNullOrWhiteSpace(combinedConditionsFilter))
                {
                    return "";
                }

                pieces = new List<string>();
                if (!string.IsNullOrWhiteSpace(combinedConditionsFilter))
                {
                    pieces.Add(combinedConditionsFilter);
                }

                pieces.AddRange(accumulator.IndexOnlyFragments.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
            else
            {
                if (fragments.Any(x => string.IsNullOrWhiteSpace(x)))
                {
                    return "";
                }

                pieces = fragments;
            }

            if (pieces.Count == 0)
            {
                return "";
            }

            if (pieces.Count == 1)
            {
                return pieces[0];
            }

            if (!wrapFragments)
            {
                return string.Join($" {CyviRel.Aino.Helpers.ODataFiltersUtils.AndOperator} ", pieces);
            }

            return string.Join(
                $" {CyviRel.Aino.Helpers.ODataFiltersUtils.AndOperator} ",
                pieces.Select(x => "(" + x + ")"));
        }

        /// <summary>
        /// Turns the matching object versions into an object filter through GetFiltersForObjects;
        /// no match yields an empty string. Vault errors are logged and rethrown as
        /// FilterStringCreationException.
        /// </summary>
        private string GetFiltersForCombinedConditions(SearchConditions searchConditions, IEnumerable<string> fieldList)
        {
            try
            {
                var searchResults = vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(
                    searchConditions,
                    MFSearchFlags.MFSearchFlagNone,
                    false,
                    500,
                    60)
                    .GetAsObjectVersions()
                    .Cast<ObjectVersion>()
                    .Select(x => new ObjectData
                    {
                        Type = x.ObjVer.Type,
                        Id = x.ObjVer.ID,
                        Version = x.ObjVer.Version,
                        ExternalRepositoryName = x.ObjVer.ExternalRepositoryName,
                        ExternalRepositoryObjectId = x.ObjVer.ExternalRepositoryObjectID
                    })
                    .ToList();

                if (searchResults.Count == 0)
                {
                    return "";
                }

                return GetFiltersForObjects(searchResults, fieldList);
            }
            catch (Exception ex)
            {
                logger?.Error(ex);
                throw new FilterStringCreationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Matches every indexed item whose external_repository equals the folder's repository
        /// name; SearchFilter.Create quotes and escapes the name as an OData string literal. A
        /// non-external folder throws, and that exception is caught and rewrapped in the same type.
        /// </summary>
        private string GetFiltersForExternalRepository(FolderInfoData folderContextData)
        {
            try
            {
                if (folderContextData.FolderType == MFFolderDefType.MFFolderDefTypeExternalRepository)
                {
                    return "external_repository " + EqOperator + " " + SearchFilter.Create($"{folderContextData.ExternalData.ExternalRepositoryName}");
                }
                else
                {
                    throw new FilterStringCreationException($"Folder type {folderContextData.FolderType} is not an external repository folder.");
                }
            }
            catch (Exception ex)
            {
                logger?.Error(ex);
                throw new FilterStringCreationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Matches items whose metadata/vl collection contains the token built from the fixed
        /// prefix "vl4-" and the folder's value-list item ID, so item 17 gives 'vl4-17'. This
        /// clause is emitted without checking the indexed field list.
        /// </summary>
        private string GetFiltersForTraditionalFolder(FolderContextData currentFolder)
        {

            return $"metadata/vl/" + CyviRel.Aino.Helpers.ODataFiltersUtils.AnyOperator + $"(p: " + CyviRel.Aino.Helpers.ODataFiltersUtils.SearchInOperator + $"(p, 'vl4-{currentFolder.TraditionalData.ValueListItemId:0}', ','))";
        }

        /// <summary>
        /// Function to get filters for search results. This includes the search term and any metadata filters.
        /// 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="fieldList"></param>
        /// <returns></returns>
        private string GetFiltersForSearchResults(ChatTurnContext context, IEnumerable<string> fieldList)
        {
            // The exported desktop search string is preferred when present; otherwise the
            // structured conditions are converted to vault conditions. With neither, an empty
            // string is returned and BuildFilters throws.
            if (context.SearchResultsContext != null)
            {
                if (!string.IsNullOrWhiteSpace(context.SearchResultsContext.SearchConditionsStringDesktopOnly))
                {
                    var searchConditions = new SearchConditionsClass();
                    searchConditions.AppendFromExportedSearchString(context.SearchResultsContext.SearchConditionsStringDesktopOnly);
                    return GetFiltersForSearchConditions(searchConditions, fieldList);
                }
                else if (context.SearchResultsContext.SearchConditions?.Conditions != null)
                {
                    return GetFiltersForSearchConditions(context.SearchResultsContext.SearchConditions.Conditions.ToCyviRelApi(), fieldList);
                }
            }

            return "";
        }

        /// <summary>
        /// First tries a direct translation of the conditions into an index filter. If that fails,
        /// it runs them in the vault and filters on the matching object IDs. Empty conditions throw
        /// ArgumentException before either step.
        /// </summary>
        private string GetFiltersForSearchConditions(SearchConditions searchConditions, IEnumerable<string> fieldList)
        {
            if (searchConditions.Count == 0)
            {
                throw new ArgumentException("No search conditions provided.");
            }

            if (CyviRel.Aino.Helpers.SearchConditionsUtils.TryGetAzureAiFilterString(searchConditions, fieldList, vault, out string results))
            {
                return results;
            }

            try
            {
                var searchResults = vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(
                    searchConditions,
                    MFSearchFlags.MFSearchFlagNone,
                    false,
                    500,
                    60)
                    .GetAsObjectVersions()
                    .Cast<ObjectVersion>()
                    .Select(x => new ObjectData
                    {
                        Type = x.ObjVer.Type,
                        Id = x.ObjVer.ID,
                        Version = x.ObjVer.Version,
                        ExternalRepositoryName = x.ObjVer.ExternalRepositoryName,
                        ExternalRepositoryObjectId = x.ObjVer.ExternalRepositoryObjectID
                    })
                    .ToList();

                if (searchResults.Count == 0)
                {
                    // Thrown inside the try, so it reaches the catch below and leaves this method
                    // as a FilterStringCreationException wrapping the ArgumentException.
                    throw new ArgumentException("Search conditions returned no results.");
                }

                return GetFiltersForObjects(searchResults, fieldList);
            }
            catch (Exception ex)
            {
                logger?.Error(ex);
                throw new FilterStringCreationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds an OR of up to three clause groups: external repository items by repository and
        /// object ID, managed objects by type and ID, and value-list path clauses for objects
        /// matched by metadata. An empty input gives an empty string.
        /// </summary>
        private string GetFiltersForObjects(IEnumerable<ObjectData> objectData, IEnumerable<string> fieldList, bool includeMetadataForFileObjects = false)
        {
            if (!objectData.Any())
            {
                return "";
            }

            // Need path filters to distinguish managed and unmanaged objects
            var externalRepoDatas = new HashSet<ObjectData>();

            // Deduplicates by type and ID only, so several versions of one object, or a collection
            // member that is also passed directly, produce one ID entry.
            var managedObjectDatas = new HashSet<ObjectData>(new ManagedObjectDataEqualityComparer());

            // unmanaged objects go here
            var pathFilterObjectDatas = new HashSet<ObjectData>();

            foreach (var objectMinimal in objectData)
            {
                if (!string.IsNullOrEmpty(objectMinimal.ExternalRepositoryName))
                {
                    externalRepoDatas.Add(objectMinimal);
                }
                else
                {
                    try
                    {
                        // A document collection is replaced by its members; the collection object
                        // itself is not added to any bucket.
                        if (objectMinimal.Type == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection)
                        {
                            var currentVersion = new ObjVerVersionClass()
                            {
                                Type = (MFObjVerVersionType)objectMinimal.VersionType,
                                Version = objectMinimal.Version
                            };

                            var objVer = new ObjVerClass();
                            var objId = new ObjIDClass();
                            objId.SetIDs(objectMinimal.Type, objectMinimal.Id);
                            objVer.Set(objId, currentVersion);

                            var members = vault.ObjectOperations.GetCollectionMembers(objVer);

                            foreach (ObjectVersion member in members)
                            {
                                managedObjectDatas.Add(ObjectData.FromObjVer(member));
                            }
                        }
                        else // Handle normal objects
                        {
                            // Caching the object type definition avoids one vault call per object
                            // of the same type.
                            if (!objectTypesById.TryGetValue(objectMinimal.Type, out var objectType))
                            {
                                objectType = vault.ObjectTypeOperations.GetObjectType(objectMinimal.Type);
                                objectTypesById[objectMinimal.Type] = objectType;
                            }

                            // An object whose type can have files is matched by ID unless HasFiles
                            // is explicitly false; a null HasFiles counts as having files.
                            if (objectType.CanHaveFiles)
                            {
                                if (objectMinimal.HasFiles ?? true)
                                {
                                    managedObjectDatas.Add(objectMinimal);
                                }
                            }

                            // The path clause covers objects that cannot have files, objects known
                            // to have none, and every object when includeMetadataForFileObjects is
                            // set. For example, a file-capable object with HasFiles null and the
                            // flag false gets only the ID clause.
                            if (!objectType.CanHaveFiles || includeMetadataForFileObjects || !(objectMinimal.HasFiles ?? true))
                            {
                                pathFilterObjectDatas.Add(objectMinimal);
                            }                            
                        }
                    }
                    catch (Exception ex)
                    {
                        // On any lookup failure the object falls back to the ID clause, plus the
                        // path clause when includeMetadataForFileObjects is set.
                        logger?.Warn(ex, $"Failed to process object information.");
                        managedObjectDatas.Add(objectMinimal);

                        if (includeMetadataForFileObjects)
                        {
                            pathFilterObjectDatas.Add(objectMinimal);
                        }
                    }
                }
            }
            // One clause per repository name, with the "file!" prefix removed from object IDs:
            // items "file!a" and "b" in repository R give external_repository equal to 'R' and
            // SearchInOperator over 'a,b'.
            var externalRepositoryFilters = string.Join(
                $" {OrOperator} ",
                externalRepoDatas.GroupBy(x => x.ExternalRepositoryName)
                .Select(grouping =>
                    "("
                        + $"external_repository {EqOperator} {SearchFilter.Create($"{grouping.Key}")} {AndOperator} "
                        + $"{SearchInOperator}(external_repository_object_id, {SearchFilter.Create($"{string.Join(",", grouping.Select(x => x.ExternalRepositoryObjectId.StartsWith("file!") ? x.ExternalRepositoryObjectId.Substring("file!".Length) : x.ExternalRepositoryObjectId))}")}, ','))"));

            // One clause per object type: objects 5 and 7 of type 0 give object_type equal to '0'
            // and SearchInOperator over object_id with '5,7', both passed through
            // SearchFilter.Create as string literals.
            var managedFilter = string.Join(
                $" {OrOperator} ",
                managedObjectDatas.GroupBy(x => x.Type)
                .Select(grouping => 
                    "("
                        + $"{nameof(Fields.object_type)} {EqOperator} {SearchFilter.Create($"{grouping.Key.ToString("0")}")} {AndOperator} "
                        + $"{SearchInOperator}({nameof(Fields.object_id)}, {SearchFilter.Create($"{string.Join(",", grouping.Select(x => x.Id.ToString("0")))}")}, ','))"));

            var pathAndPrefix = "metadata/vl"; // Always use this for traditional folders. 
            // Groups path tokens by object type; each token has the form vl<type>-<id>, so object
            // 7 of type 0 gives "vl0-7".
            var fragmentsByObjectType = new Dictionary<int, List<string>>();

            foreach (var pathFilterObject in pathFilterObjectDatas)
            {
                if (fragmentsByObjectType.ContainsKey(pathFilterObject.Type))
                {
                    fragmentsByObjectType[pathFilterObject.Type].Add($"vl{pathFilterObject.Type}-{pathFilterObject.Id}");
                }
                else
                {
                    fragmentsByObjectType.Add(pathFilterObject.Type, new List<string>()
                    {
                        $"vl{pathFilterObject.Type}-{pathFilterObject.Id}"
                    });
                }
            }

            // The Where check does not depend on the group, so either every type's clause is
            // emitted or none. They are emitted only when metadata/vl is among the fields passed
            // from SearchAsync.
            var unmanagedFilter = string.Join(
                $" {OrOperator} ",
                fragmentsByObjectType
                .Where(x => fieldList.Contains(pathAndPrefix??""))
                .Select(x => $"({pathAndPrefix}/{CyviRel.Aino.Helpers.ODataFiltersUtils.AnyOperator}(p: {CyviRel.Aino.Helpers.ODataFiltersUtils.SearchInOperator}(p, '{string.Join(",", x.Value)}', ',')))")
            );

            // Empty groups are dropped before the OR join, so objects that land in no group, such
            // as an empty collection, still yield an empty filter.
            return string.Join(
                    $" {OrOperator} ",
            new[]
            {
                externalRepositoryFilters,
                managedFilter,
                unmanagedFilter
            }
            .Where(x => !string.IsNullOrEmpty(x)));
        }

        // Used to ease the process of modifying objects after they arrive from the endpoint.
        // Somewhat unnecessary boilerplate.
        private class PinboardItem
        {
            /// <summary>
            /// Read from each pinboard named value; TargetType decides whether TargetId is parsed
            /// as an object reference.
            /// </summary>
            [JsonProperty("targetType")]
            public PinTargetType TargetType { get; set; }

            [JsonProperty("targetID")]
            public string TargetId { get; set; }
        }

        // Used to ease the process of modifying objects after they arrive from the endpoint.
        // Somewhat unnecessary boilerplate.
        private class PinboardItemObjectId
        {
            /// <summary>
            /// Parsed from the pinboard item's TargetId. A non-empty ExternalSystem sends the
            /// object to the external repository bucket of GetFiltersForObjects.
            /// </summary>
            [JsonProperty("objType")]
            public int ObjType { get; set; }

            [JsonProperty("id")]
            public int Id { get; set; }

            [JsonProperty("externalSystem")]
            public string ExternalSystem { get; set; }

            [JsonProperty("externalId")]
            public string ExternalId { get; set; }
        }

        /// <summary>
        /// The numeric values must match the targetType numbers in the stored JSON; only Object and
        /// Unmanaged are acted on.
        /// </summary>
        private enum PinTargetType
        {
            Unspecified = 0,
            Object = 1,
            Unmanaged = 2,
            FolderDefs = 3
        }


        /// <summary>
        /// Shared state for one folder-filter build. CombinedConditions gathers every vault
        /// condition from the view and grouping levels so they can be run together.
        /// IndexOnlyFragments holds filters with no vault-condition form, such as pinboard and
        /// external repository filters, and TranslationFailed switches FinalizeFolderFilters to its
        /// fallback.
        /// </summary>
        private sealed class FolderFilterAccumulator
        {
            public SearchConditions CombinedConditions { get; } = new SearchConditionsClass();
            public List<string> IndexOnlyFragments { get; } = new List<string>();
            public bool TranslationFailed { get; set; }
        }

        /// <summary>
        /// Equality uses Id and Type only. The hash is their sum, so (5, 0) and (0, 5) share a hash
        /// but still compare unequal.
        /// </summary>
        private class ManagedObjectDataEqualityComparer : IEqualityComparer<ObjectData>
        {
            public bool Equals(ObjectData x, ObjectData y)
            {
                return x.Id == y.Id && x.Type == y.Type;
            }

            public int GetHashCode(ObjectData obj)
            {
                return obj.Id.GetHashCode() + obj.Type.GetHashCode();
            }
        }
    }
}
