using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Components.State;
using CyviRel.BatchProcessor.Models;
using CyviRel.Extensibility.Framework.Common;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.BatchProcessor.Helpers
{
    public static class ObjectIndexerHelper
    {
        /// <summary>
        /// User id of the server account.
        /// </summary>
        private const int ServerAccountId = -102;

        /// <summary>
        /// Performs validation checks for an object version.
        /// </summary>
        /// <param name="ovap">The object version.</param>
        /// <param name="skipList">The list of object versions to skip.</param>
        /// <param name="skipObjectVersionsCreatedByServer">Whether object versions created by the server should be skipped.</param>
        /// <param name="parentLoggingContext">Logging context.</param>
        /// <returns>True if the check passes.</returns>
        public static bool PassesCommonValidationChecks(ObjectVersionAndProperties ovap, HashSet<ObjectVersionAndProperties> skipList, bool skipObjectVersionsCreatedByServer, ILoggingContext parentLoggingContext)
        {
            // This is a thin wrapper, so the skip rules all live in ShouldProcessObject.
            return ShouldProcessObject(ovap, skipList, skipObjectVersionsCreatedByServer, parentLoggingContext);
        }

        /// <summary>
        /// Pre sponsor registration checks.
        /// </summary>
        /// <param name="crawlerId">Crawler Id.</param>
        /// <param name="instanceState">The instance state manager.</param>
        /// <param name="target">Target state of target being processed.</param>
        /// <param name="parentLoggingContext">Logging context.</param>
        /// <returns>True if check passes.</returns>
        public static bool PassesPreSponsorChecks(string crawlerId, IInstanceState instanceState, TargetState target, ILoggingContext parentLoggingContext)
        {
            // The literal "Vault" marks the managed target, and every other Id is handled as
            // unmanaged. Each one returns false once its own initial retrieval has a completion
            // time recorded.
            if (target.Id == "Vault")
            {
                // Direct to crawler 2nd phase retrieval sweep if initial retrieval has been completed.
                if (target.ManagedRetrievalCompletionTime != DateTime.MinValue)
                {
                    return false;
                }
            }
            else
            {
                if (target.UnmanagedRetrievalCompletionTime != DateTime.MinValue)
                {
                    return false;
                }
            }

            // Pause and stop are checked after the retrieval phase, so a finished target returns
            // false without logging a reason.
            if (instanceState.IsInScheduledPause)
            {
                parentLoggingContext?.Debug($"In scheduled pause...");
                return false;
            }

            if (instanceState.RunState == RunStateEnum.Paused)
            {
                parentLoggingContext?.Debug($"Indexing paused.");
                return false;
            }

            if (instanceState.RunState == RunStateEnum.Stopped)
            {
                parentLoggingContext?.Debug($"Indexing stopped.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks that we are ready to trigger a cleanup should no crawl objects be returned.
        /// </summary>
        /// <param name="crawlerId">Crawler Id.</param>
        /// <param name="instanceState">The instance state manager.</param>
        /// <param name="sponsor">The returned object versions.</param>
        /// <param name="notifyEmptyObjectSets">If we are to notify of empty object sets.</param>
        /// <param name="parentLoggingContext">Logging context.</param>
        /// <returns>True if the check passes.</returns>
        public static bool PassesNotifyEmptyObjectSets(string crawlerId, IInstanceState instanceState, RemoteRef<ObjectVersionAndPropertiesOfMultipleObjects> sponsor, bool notifyEmptyObjectSets, ILoggingContext parentLoggingContext)
        {
            // Returning false here is the signal that starts cleanup, not a failure. When
            // notifyEmptyObjectSets is false, an empty set passes.
            if (notifyEmptyObjectSets && sponsor.Target.Count == 0)
            {
                parentLoggingContext?.Info($"Crawler issued empty set - triggering cleanup...");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Populate the object list from the results returned and any previously failed objects.
        /// </summary>
        /// <param name="vault">vault.</param>
        /// <param name="sponsor">The returned object versions.</param>
        /// <param name="retryList">Previously failed object list.</param>
        /// <returns>The list of objects to process.</returns>
        /// <exception cref="ArgumentNullException">Thrown if vault is not present.</exception>
        public static List<ObjectVersionAndProperties> PopulateObjectList(Vault vault, RemoteRef<ObjectVersionAndPropertiesOfMultipleObjects> sponsor, List<ObjectVersionAndProperties> retryList)
        {
            // The vault is only null-checked, never used. The message string goes into the
            // paramName argument of ArgumentNullException.
            if (vault == null)
            {
                throw new ArgumentNullException("Vault is missing.");
            }

            // Get the list of objects to be added.
            List<ObjectVersionAndProperties> objectList = new List<ObjectVersionAndProperties>();

            // OVAP containing object version and properties reference.
            foreach (ObjectVersionAndProperties ovap in sponsor.Target)
            {
                objectList.Add(ovap);
            }

            // Any previously failed objects that must be retried.
            foreach (var failedObject in retryList)
            {
                objectList.Add(failedObject);
            }

            // Clear previous failed retry items.
            retryList.Clear();

            return objectList;
        }

        /// <summary>
        /// Populate the skip list from the current object list .
        /// </summary>
        /// <param name="objectList">Current object list containing duplicated latest version objects.</param>
        /// <param name="parentLoggingContext">Logging context.</param>
        /// <returns>The skip list of objects to ignore.</returns>
        public static HashSet<ObjectVersionAndProperties> PopulateInitialSkipList(List<ObjectVersionAndProperties> objectList, ILoggingContext parentLoggingContext)
        {
            var SkipList = new HashSet<ObjectVersionAndProperties>();

            // The first logging loop reads ObjVer without a null check, so a null entry throws
            // there before the filtering below runs.
            if (objectList.Count > 0)
            {
                foreach (var objectDetail in objectList)
                {
                    var objectRef = new ObjectReference(objectDetail.ObjVer.ObjID, objectDetail.ObjVer.ObjID.IsManaged());
                    parentLoggingContext?.Debug($"Object found - {objectRef} [Version]: {objectDetail.ObjVer.Version}.");
                }

                // For each managed ObjID, every entry except the highest version goes into the
                // skip set. For example, versions 3, 5 and 5 keep one 5 and skip 5 and 3.
                // Unmanaged objects and null entries are never skipped here.
                SkipList = objectList
                    .Where(a => a is not null)
                    .Where(a => a.ObjVer is not null)
                    .Where(a => a.ObjVer.ObjID.IsManaged())
                    .GroupBy(a => a.ObjVer.ObjID)
                    .SelectMany(a => a.OrderByDescending(w => w.ObjVer.Version).Skip(1)).ToHashSet();

                // A duplicate of the latest version is logged here as an old version too.
                foreach (var objectDetail in SkipList)
                {
                    var objectRef = new ObjectReference(objectDetail.ObjVer.ObjID, objectDetail.ObjVer.ObjID.IsManaged());
                    parentLoggingContext?.Debug($"Old version received - {objectRef} [Version]: {objectDetail.ObjVer.Version}.");
                }
            }

            return SkipList;
        }

        /// <summary>
        /// Validation checks for an object version.
        /// </summary>
        /// <param name="ovap">The object version.</param>
        /// <param name="skipList">The list of object versions to skip.</param>
        /// <param name="skipObjectVersionsCreatedByServer">Whether object versions created by the server should be skipped.</param>
        /// <param name="parentLoggingContext">Logging context.</param>
        /// <returns>True if check passes.</returns>
        private static bool ShouldProcessObject(ObjectVersionAndProperties ovap, HashSet<ObjectVersionAndProperties> skipList, bool skipObjectVersionsCreatedByServer, ILoggingContext parentLoggingContext)
        {
            // Because of this null check, a null entry from the combined list is rejected with an
            // error log instead of throwing.
            if (ovap == null)
            {
                parentLoggingContext?.Error($"Object version and properties is null.");
                return false;
            }

            // Entries are matched by object reference, so when the latest version appears more
            // than once, only the copies placed in the skip set are skipped.
            foreach (var item in skipList)
            {
                if (ReferenceEquals(ovap, item))
                {
                    parentLoggingContext?.Info($"Skipping: Old version {ovap.ObjVer.Version} received.");
                    return false;
                }
            }

            if (ovap.VersionData.Deleted || ovap.VersionData.IsStub || ovap.VersionData.IsObjectConflict || ovap.VersionData.IsObjectShortcut)
            {
                // Only the first matching flag is named in the log, checked in order: deleted,
                // stub, conflict, shortcut.
                var msg = ovap.VersionData.Deleted ? "object is deleted" : (ovap.VersionData.IsStub ? "object is stub" : (ovap.VersionData.IsObjectConflict ? "object is conflict" : "object is shortcut"));
                parentLoggingContext?.Info($"Skipping: {msg}");
                return false;
            }

            if (skipObjectVersionsCreatedByServer)
            {
                var LastModifiedByProperty = ovap.Properties.SearchForPropertyEx((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy, true);
                var LastModifiedUtc = ovap.VersionData.LastModifiedUtc;

                // A missing LastModifiedBy property never causes a skip.
                if (LastModifiedByProperty != null && LastModifiedByProperty.TypedValue.GetLookupID() == ServerAccountId)
                {
                    parentLoggingContext?.Info($"Skipping: Object was last modified by server.");
                    return false;
                }
            }

            return true;
        }
    }
}
