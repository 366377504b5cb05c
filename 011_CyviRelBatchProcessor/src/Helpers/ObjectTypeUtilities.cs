/*
 * Collects managed objects promoted from enabled external repositories and decides which of them a
 * batch instance should analyze. GetManagedObjects pages through each repository's promoted
 * objects and hands each page to ProcessObjectIdPairs. That method loads the latest versions in
 * one call, drops objects rejected by WillBeFiltered or by the caller's duplicate check, and
 * records passing objects on the instance model. The instance state is shared: filtered objects
 * raise its FilteredObjectCount, and analyzed objects are counted through TrackFileSize, which
 * adds sizes from GetFileSize only when the configuration asks for it. Failures while loading or
 * checking objects become dashboard messages instead of exceptions.
 */
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.Extensibility.Applications;
using MFilesAPI;
using System;
using System.Collections.Generic;

namespace CyviRel.BatchProcessor.Helpers
{
    public static class ObjectTypeUtilities
    {
        /// <summary>
        /// A page shorter than this ends paging: 250 promoted objects are fetched as 100, 100 and
        /// 50; exactly 200 needs a third call that returns 0.
        /// </summary>
        private const int PageSize = 100;

        /// <summary>
        /// Results from all enabled repositories and all pages are appended to one list, so the
        /// same object can appear more than once. shouldStoreObjId is passed on as the isEvaluation
        /// flag.
        /// </summary>
        public static List<ObjectVersionAndProperties> GetManagedObjects(Vault vault, IApplicationContext applicationContext, IInstanceModel instanceModel, bool shouldStoreObjId, Func<ObjectVersionAndProperties, ITargetConfiguration, InstanceState, bool, bool> passesDuplicateCheckFunction,
            bool skipAddingAnalyzed = false)
        {
            List<ObjectVersionAndProperties> listOfObjects = new List<ObjectVersionAndProperties>();

            foreach (var indexingConfiguration in instanceModel.Configuration.TargetConfiguration.ExternalRepositories)
            {
                if (indexingConfiguration.Enabled)
                {
                    foreach (var repoId in indexingConfiguration.IndexedRepositoryIds)
                    {
                        // One filter applies to every repository id listed under the same
                        // configuration.
                        var filterCriteria = indexingConfiguration.ObjectFilterCriteria;

                        // A null starting id requests the first page; later pages start from an id
                        // taken from the previous page.
                        ObjID nextObjId = null;
                        ObjIDPairs promotedObjectIdPairs;
                        do
                        {
                            promotedObjectIdPairs = vault.ExternalObjectOperations.GetPromotedObjects(repoId, nextObjId, PageSize);
                            listOfObjects.AddRange(ProcessObjectIdPairs(promotedObjectIdPairs, vault, applicationContext, instanceModel, filterCriteria, shouldStoreObjId, passesDuplicateCheckFunction, skipAddingAnalyzed));
                            //Note this ID may have already been processed or may be filtered. We're not building a list of unique IDs, we're just building a page.
                            if (promotedObjectIdPairs.Count > 0)
                                nextObjId = promotedObjectIdPairs[promotedObjectIdPairs.Count].ManagedID;
                        } while (promotedObjectIdPairs.Count == PageSize);

                    }
                }
            }
            return listOfObjects;
        }

        /// <summary>
        /// Handles one page. A failure while loading the page drops that whole page and only adds a
        /// dashboard message; a failure while checking one object skips only that object.
        /// </summary>
        private static List<ObjectVersionAndProperties> ProcessObjectIdPairs(ObjIDPairs results, Vault vault, IApplicationContext applicationContext, IInstanceModel instanceModel, FilterCriteria filterCriteria, bool isEvaluation, Func<ObjectVersionAndProperties, ITargetConfiguration, InstanceState, bool, bool> passesDuplicateCheckFunction,
            bool skipAddingAnalyzed)
        {
            List<ObjectVersionAndProperties> listOfObjects = new List<ObjectVersionAndProperties>();
            // An empty page returns an empty list without calling the vault.
            if (results.Count > 0)
            {
                // This cast runs outside the try blocks, so if the state is not an InstanceState
                // the exception reaches the caller.
                var state = (InstanceState)instanceModel.State;
                var globalConfiguration = instanceModel.Configuration;
                var targetConfiguration = globalConfiguration.TargetConfiguration;

                ObjVers pagedVersions = new ObjVers();
                foreach (ObjIDPair idPairs in results)
                {
                    ObjVer idPair = new ObjVer();
                    idPair.SetObjIDAndVersion(idPairs.ManagedID, -1);
                    // Version -1 asks the M-Files API for the latest version of each managed
                    // object.
                    pagedVersions.Add(-1, idPair);
                }
                try
                {
                    var objectsWithVersion = vault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(pagedVersions, true, false, false, false);

                    foreach (ObjectVersionAndProperties ovap in objectsWithVersion)
                    {
                        try
                        {
                            // Only filtered objects are counted; objects that fail the duplicate
                            // check are dropped without being counted.
                            if (!WillBeFiltered(ovap, filterCriteria, applicationContext, vault))
                            {
                                if (passesDuplicateCheckFunction(ovap, targetConfiguration, state, isEvaluation))
                                {
                                    // This is for keeping track of the objects we have analyzed
                                    if (isEvaluation)
                                    {
                                        // The id is stored on the model only in evaluation mode,
                                        // and this happens before the object is added to the
                                        // returned list.
                                        instanceModel.AddObjID(ovap.ObjVer.ObjID); //Add passing to list for inspector.
                                    }
                                    listOfObjects.Add(ovap); //Add passing to list for iteration.
                                    // skipAddingAnalyzed suppresses the per-object analyzed count
                                    // as well as the size.
                                    if (!skipAddingAnalyzed)
                                    {
                                        TrackFileSize(globalConfiguration, instanceModel, ovap);
                                    }
                                }
                            }
                            else
                            {
                                state.FilteredObjectCount++;
                            }
                        }
                        catch (Exception)
                        {
                            instanceModel.DashboardData.AddMsg($"{ovap.ObjVer.ObjID}: could not process managed object.");
                        }
                    }
                }
                catch (Exception)
                {
                    instanceModel.DashboardData.AddMsg($"Could not process managed objects.");
                }
            }

            return listOfObjects;
        }

        /// <summary>
        /// Returns true as soon as any file fails the criteria. An object with no files is never
        /// filtered.
        /// </summary>
        public static bool WillBeFiltered(ObjectVersionAndProperties ovap, FilterCriteria filterCriteria, IApplicationContext applicationContext, Vault vault)
        {
            foreach (ObjectFile objectFile in ovap.VersionData.Files)
            {
                // A new accessor is created for each file, and the criteria decide whether
                // container files are unpacked.
                VaultObjectFileAccessor accessor = new VaultObjectFileAccessor(applicationContext, ovap, objectFile, filterCriteria.UnpackContainerFiles);

                // ---------------------------------------------------------------
                // Metadata filters (object and version)
                // ---------------------------------------------------------------

                bool passesFilter = filterCriteria.MatchesAnalysisCriteria(accessor, true, vault);

                if (!passesFilter)
                {
                    //If any fail, just fail the whole object at this point and move to next.
                    return true;
                }
            }
            return false;
        }

        public static long GetFileSize(ObjectVersion objectVersion)
        {
            ObjectFiles fileObjectCollection = objectVersion.Files;
            long totalSize = 0;
            // Null Files yields 0; otherwise logical sizes are summed, so files of 10 and 25 bytes
            // give 35.
            if (fileObjectCollection != null)
            {
                foreach (ObjectFile oFile in fileObjectCollection)
                {
                    totalSize += oFile.LogicalSizeEx.Size;
                }
            }

            return totalSize;
        }

        /// <summary>
        /// Each call counts one analyzed object, with its file size when TrackFileSize is on and 0
        /// when it is off. If reading the size throws, nothing is counted and only a message is
        /// added.
        /// </summary>
        public static void TrackFileSize(IBatchConfiguration configuration, IInstanceModel instanceModel, ObjectVersionAndProperties ovp)
        {
            try
            {
                // This is for keeping track of storage size analyzed of analyzed objects
                if (configuration.TrackFileSize)
                {
                    instanceModel.IncrementObjectsAnalyzedInCurrentBatch(GetFileSize(ovp.VersionData));
                }
                else
                {
                    instanceModel.IncrementObjectsAnalyzedInCurrentBatch(0);
                }
            }
            catch (Exception)
            {
                instanceModel.DashboardData.AddMsg($"{ovp.ObjVer.ObjID}: could not retrieve file size.");
            }
        }

        public static void TrackFileSize(IBatchConfiguration configuration, IInstanceModel instanceModel, Vault vault, ObjID objId)
        {
            // Only managed ids are fetched; any other id throws ArgumentException. Errors from
            // loading the latest version are not caught here.
            if (objId.IsManaged())
            {
                var ovap = (vault.ObjectOperations.GetLatestObjectVersionAndProperties(objId, false, false));
                TrackFileSize(configuration, instanceModel, ovap);
            }
            else
            {
                throw new ArgumentException("Unmanaged files are not supported by this function.");
            }
        }
    }
}
