using CyviRel.BatchProcessor.Components.Interfaces;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;

namespace CyviRel.BatchProcessor.Helpers
{
    /// <summary>
    /// Provides helper methods for
    /// searching and handling segmented results from an M-Files vault.
    /// </summary>
    public class SegmentedSearchHelper
    {
        // The segment to start processing at.
        readonly uint startSegment;
        // The search flags used in this search.
        readonly MFSearchFlags searchFlags = MFSearchFlags.MFSearchFlagDisableRelevancyRanking |
                                             MFSearchFlags.MFSearchFlagIncludeUnmanagedObjects;
        // The number of objects in each segment.
        readonly uint segmentSize = 20;

        /// <summary>
        /// Constructor for the helper.
        /// </summary>
        /// <param name="segmentSize">The size of a segment.</param>
        public SegmentedSearchHelper(uint segmentSize)
        {
            // There is no check on the size. A size of zero would make every segment expression
            // use zero.
            this.segmentSize = segmentSize;
        }

        /// <summary>
        /// Constructor for the helper.
        /// </summary>
        /// <param name="segmentSize">The size of a segment.</param>
        /// <param name="startSegment">The segment to start returning results from.</param>
        public SegmentedSearchHelper(uint segmentSize, uint startSegment)
        {
            this.segmentSize = segmentSize;
            this.startSegment = startSegment;
        }

        /// <summary>
        /// Reads the server's ForcedMaxFolderObjectsCountToQuery setting and falls back to 10,000
        /// when it is absent. A missing named value, bad JSON or a non-integer token also gives
        /// 10,000, because every exception is swallowed.
        /// </summary>
        private static int GetCountSearchLimit(Vault vault)
        {
            var countSearchLimit = 10000;
            try
            {
                var mfsettings = vault.NamedValueStorageOperations.GetNamedValues(
                                            MFNamedValueType.MFNamedValueTypeAnnotations,
                                            "M-Files.Settings");
                if (mfsettings.Contains("configuration"))
                {
                    var sJson = (string)mfsettings["configuration"];
                    var jsonConfig = JObject.Parse(sJson);

                    var forcedMaxFolderObjectsCountToQuery
                        = jsonConfig.SelectToken("MFServer.ForcedMaxFolderObjectsCountToQuery");

                    if (forcedMaxFolderObjectsCountToQuery != null)
                    {
                        countSearchLimit = forcedMaxFolderObjectsCountToQuery.Value<int>();
                    }
                }
            }
            catch (Exception) { }

            return countSearchLimit;
        }

        /// <summary>
        /// Carries out a segmented search of the vault and returns each result one by one.
        /// </summary>
        /// <param name="conditions">The search conditions to use.</param>
        /// <param name="vault">The Vault to search on.</param>
        /// <returns>The results of the search.</returns>
        public IEnumerable<ObjectVersion> FindAll(SearchConditions conditions, Vault vault, IInstanceModel instanceModel, CancellationToken cancellationToken)
        {
            ObjectSearchResults currentResults = null;

            //We can first of all try to check how many results will be in the search.
            //This may return a maximum, which is configurable using max key.
            //If it returns less than this, we will get all the results in one search.
            //If not then we will perform the search in segments.
            try
            {
                int firstLimit = GetCountSearchLimit(vault); // Default server limit: 10,000
                // The count is compared with the limit before a one-shot search. A count at or
                // above the limit may be capped, so those searches take the segmented path.
                int searchResultsCount = (int)vault.ObjectSearchOperations.GetObjectCountInSearch(conditions, searchFlags);
                if (searchResultsCount < firstLimit && this.startSegment == 0)
                {
                    // If the count or this search throws, currentResults stays null and the
                    // segmented path runs instead. The search is not failed.
                    currentResults = vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(conditions, searchFlags, false, firstLimit);
                }
            }
            catch (Exception except)
            {
                instanceModel.Logger?.Warn($"Could not complete the a count search: {except.Message}");
                currentResults = null;
            }

            if (currentResults != null)
            {
                foreach (var result in currentResults.ObjectVersions)
                {
                    // On cancellation the enumeration just stops. No exception is raised, so
                    // callers cannot tell a cancelled run from a complete one.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break; // foreach
                    }
                    yield return (ObjectVersion)result;
                };
            }
            else
            {
                //Get the first segment to see what the size will be - the earliest object in the first segment will be returned first.
                uint currentSegment = this.startSegment;
                while (true)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break; // while
                    }

                    // CurrentSegment is written before the fetch. If processing stops inside this
                    // segment, a resume starts again from the beginning of it.
                    lock (instanceModel.LockObject)
                    {
                        instanceModel.State.CurrentSegment = currentSegment;
                    }

                    try
                    {
                        currentResults = this.GetResultsForSegment(conditions, vault, (uint)currentSegment);
                    }
                    catch (Exception except)
                    {
                        // A failed segment query is logged and passed on to the caller, so it
                        // is not mistaken for the end of the results.
                        instanceModel.Logger?.Warn($"Could not complete the segment search: {except.Message}");
                        throw;
                    }

                    // An empty segment does not mean the end. Object IDs can have gaps, so the
                    // loop asks whether any object exists at or after the next ID range before
                    // stopping.
                    if (currentResults.Count > 0)
                    {
                        foreach (var result in currentResults.ObjectVersions)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break; // foreach
                            }

                            yield return (ObjectVersion)result;
                        }

                        // The next segment is recorded as current only after every item was
                        // yielded. On cancellation the current segment stays recorded, so a
                        // resume starts again from the beginning of it.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break; // while
                        }

                        lock (instanceModel.LockObject)
                        {
                            instanceModel.State.CurrentSegment = currentSegment + 1;
                        }
                    }
                    else if (!MoreSegmentsExist(conditions, segmentSize, currentSegment, vault))
                    {
                        break; // while
                    }

                    // Next segment!
                    currentSegment++;
                }
            }

            yield break;
        }

        /// <summary>
        /// A method to get the data from the return ObjectVersion search results to fetch the ObjectVersionAndProperties seqentially.
        /// </summary>
        /// <param name="vault">The Vault to search in.</param>
        /// <param name="results">Search results.</param>
        /// <param name="batchSize">Size of the batch.</param>
        /// <returns>List of batches which contains object version and their properties <see cref="ObjectVersionAndProperties"/>.</returns>
        public List<ObjectVersionAndProperties> GetPropertiesFromSearchResults(Vault vault, List<ObjectVersion> results, int batchSize)
        {
            // Splits the results into groups of at most batchSize, so the server is called once
            // per group. For example, 45 results with batchSize 20 give groups of 20, 20 and 5.
            List<ObjVers> batches = new List<ObjVers>();
            ObjVers currentBatch = new ObjVersClass();
            foreach (var objectVersion in results)
            {
                // With batchSize 0 or less neither branch is taken. Every result is dropped and
                // the method returns an empty list.
                if (currentBatch.Count < batchSize)
                {
                    currentBatch.Add(-1, objectVersion.ObjVer);
                }
                else if (currentBatch.Count == batchSize)
                {
                    batches.Add(currentBatch);
                    currentBatch = new ObjVersClass();
                    currentBatch.Add(-1, objectVersion.ObjVer);
                }
            }

            // The last, partly filled group is added here. With no results this adds one empty
            // group.
            batches.Add(currentBatch);

            List<MFilesAPI.ObjectVersionAndProperties> objectVersions = new List<MFilesAPI.ObjectVersionAndProperties>();

            try
            {
                foreach (ObjVers batch in batches)
                {
                    foreach (MFilesAPI.ObjectVersionAndProperties proc in vault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(batch, true, true, true, false))
                    {
                        objectVersions.Add(proc);
                    }
                }
            }
            catch (Exception) { throw; }
            return objectVersions;
        }


        #region SegmentedSearchHelper Internals

        /// <summary>
        /// Adds segment conditions to an existing SearchConditions collection.
        /// </summary>
        /// <param name="originalConditions"></param>
        /// <param name="currentSegment"></param>
        /// <returns></returns>
        SearchConditions MakeSegmentConditions(SearchConditions originalConditions, uint segmentSize, uint currentSegment)
        {
            // The search string clones the condition.
            SearchConditions segmentedSearchConditions = originalConditions.Clone();
            // Add a condition to the list of conditions to get the current segment.
            segmentedSearchConditions.Add(-1, this.CreateObjectIdSegmentCondition(currentSegment, segmentSize));
            // Return the result.
            return segmentedSearchConditions;
        }

        /// <summary>
        /// This method checks the vault to see if we are returning the last segment in the search.
        /// We know when the results returned for the previous segment were less than SEGMENT_SIZE, so this must be the last segment.
        /// However, if the results were exactly SEGMENT_SIZE, then we need to check to see if there are more objects to be searched.
        /// Each time we search for a single object, with a min Object ID of (SEGMENT_SIZE * currentSegment).
        /// If we find an object, then there are more segments.
        /// </summary>
        /// <param name="originalConditions">The original search conditions.</param>
        /// <param name="segmentSize">The size of each segment.</param>
        /// <param name="currentSegment">The next segment to return (not the one with the last results).</param>
        /// <param name="vault">The vault to check.</param>
        /// <returns></returns>
        private bool MoreSegmentsExist(SearchConditions originalConditions, uint segmentSize, uint currentSegment, Vault vault)
        {
            // This is the first object ID after the current segment. For example, segment 3 of
            // size 20 checks for any ID of 60 or more. The uint product is cast to int, so very
            // large values wrap.
            SearchCondition segmentCondition = this.MinObjectId((int)(currentSegment * segmentSize));
            SearchConditions segmentedConditions = originalConditions.Clone();
            segmentedConditions.Add(0, segmentCondition);
            try
            {
                // Only one result is fetched, because the method needs only to know whether any
                // object exists.
                ObjectSearchResults newResults = vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(segmentedConditions, this.searchFlags, false, 1);
                return newResults.Count > 0;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Gets all the results for the current segment.
        /// </summary>
        /// <param name="conditions"></param>
        /// <param name="vault"></param>
        /// <param name="segment"></param>
        /// <returns></returns>
        private ObjectSearchResults GetResultsForSegment(SearchConditions conditions, Vault vault, uint segment)
        {
            // Create the conditions for the segment.
            SearchConditions segmentConditions = this.MakeSegmentConditions(conditions, this.segmentSize, segment);
            try
            {
                // Results are capped at segmentSize. A segment covers an ID range of the same
                // size, so it cannot hold more matches unless several object types share IDs.
                return vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(segmentConditions, this.searchFlags, true, (int)this.segmentSize);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Creates the search condition to return the objects in a segment.
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="segmentSize"></param>
        /// <returns></returns>
        private SearchCondition CreateObjectIdSegmentCondition(uint segment, uint segmentSize)
        {
            // Matches objects whose ID lies in the given segment of segmentSize IDs, so that
            // segment-numbered pages line up with ID ranges.
            SearchCondition segmentCondition = new SearchConditionClass();
            segmentCondition.ConditionType = MFConditionType.MFConditionTypeEqual;
            segmentCondition.Expression.SetObjectIDSegmentExpression((int)segmentSize);
            segmentCondition.TypedValue.SetValue(MFDataType.MFDatatypeInteger, (int)segment);
            return segmentCondition;
        }

        /// <summary>
        /// Creates an object ID search condition: where M-Files Object ID "is greater than or equal to" objId.
        /// </summary>
        /// <param name="objId">The minimum Object ID to search for.</param>
        /// <returns>The SearchCondition object created.</returns>
        private SearchCondition MinObjectId(int objId)
        {
            SearchCondition segmentCondition = new SearchConditionClass();
            segmentCondition.ConditionType = MFConditionType.MFConditionTypeGreaterThanOrEqual;
            // Filters on the object ID status value and applies the greater-than-or-equal
            // comparison set above.
            segmentCondition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectID, null);
            segmentCondition.TypedValue.SetValue(MFDataType.MFDatatypeInteger, objId);
            return segmentCondition;
        }

        #endregion

    }
}
