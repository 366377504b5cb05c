/*
 * Turns SharePoint change records into object version data for each changed object. Changes are
 * first filtered by out-of-scope webs and caller-given skip locations, optionally stripped of item
 * changes that belong to files, then resolved one by one through a single collection session built
 * from the current client. For each change the matching web, list, item or file is collected and
 * checked against the blacklist. Its data is then built with an identity derived from its web, and
 * the result is wrapped together with the change. Per-change errors become failure results or are
 * dropped, and an out-of-scope error adds the web to the shared out-of-scope set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mfiles.Connectors.Functional.Structures;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Logging;
using Mfiles.SharePoint.Connector.Core;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using Microsoft.SharePoint.Client;
using Type = System.Type;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public class ObjectVersionDataCollector : IObjectVersionDataCollector
    {
        readonly IConnectorIdentityFactory _identityFactory;
        readonly IObjectCollectionSessionFactory _objectCollectionSessionFactory;
        readonly IObjectDataFactory _objectDataFactory;
        private readonly HashSet<Guid> _websitesOutOfScope;
        /// <summary>
        /// Never null after construction: a null argument becomes an empty set, so the blacklist
        /// check always receives a set.
        /// </summary>
        private readonly HashSet<string> _blacklist;
        /// <summary>
        /// Read only when a session is created at the start of a collection call, so replacing it
        /// through UpdateClient affects later calls, not one already running.
        /// </summary>
        private ISharePointClientOnline Client { get; set; }

        public ObjectVersionDataCollector(
            IConnectorIdentityFactory identityFactory,
            IObjectCollectionSessionFactory objectCollectionSessionFactory,
            IObjectDataFactory objectDataFactory,
            ISharePointClientOnline client,
            HashSet<Guid> websitesOutOfScope,
            HashSet<string> blacklist = null)
        {
            this._identityFactory = identityFactory;
            this._objectCollectionSessionFactory = objectCollectionSessionFactory;
            this._objectDataFactory = objectDataFactory;
            this.Client = client;
            this._websitesOutOfScope = websitesOutOfScope;
            this._blacklist = blacklist ?? new HashSet<string>();
        }

        /// <summary>
        /// Same as the filtering variant with file filtering turned off; the discarded out list is
        /// then always empty.
        /// </summary>
        public IReadOnlyList<Result<ObjectVersionDataWrapper>> CollectObjectVersionDataForChangedObjects(IEnumerable<IChange> changes, IEnumerable<Guid> locationsToSkip)
        {
            return this.CollectObjectVersionDataForChangedObjectsWithFiltering(changes, locationsToSkip, false, out _);
        }

        public IReadOnlyList<Result<ObjectVersionDataWrapper>> CollectObjectVersionDataForChangedObjectsWithFiltering(IEnumerable<IChange> changes, IEnumerable<Guid> locationsToSkip, bool filterOutItemChangesForFiles, out List<string> filteredOutItemChangesForFiles)
        {
            MfLog.Trace("Starting");

            // One session serves every lookup in this call, including the file-item detection
            // below.
            var session = this._objectCollectionSessionFactory.CreateNewSession(this.Client);
            var changesFiltered = new List<IChange>();
            var skippedChanges = 0;
            foreach (var change in changes)
            {
                // Sometimes changes are out of scope (typically recycled content on site),
                // so we need to verify whether this change should be skipped or not
                if (this._websitesOutOfScope.Contains(change.WebId))
                {
                    continue;
                }

                // Skip rules per change type: web and file changes match on web id only, while
                // list and item changes match on either web id or list id. For example, an
                // ItemChange whose ListId is listed is skipped even when its web is not. Changes
                // of any other type never match here. Only these skips are counted for the final
                // log message.
                if (locationsToSkip != null && locationsToSkip.Any())
                {
                    if (change is WebChange && locationsToSkip.Contains(change.WebId)
                        || change is ListChange && (locationsToSkip.Contains(change.WebId) || locationsToSkip.Contains((change as ListChange).ListId))
                        || change is ItemChange && (locationsToSkip.Contains(change.WebId) || locationsToSkip.Contains((change as ItemChange).ListId))
                        || change is FileChange && locationsToSkip.Contains(change.WebId))
                    {
                        skippedChanges++;
                        continue;
                    }
                }
                changesFiltered.Add(change);
            }

            // Assigned on every path so callers always get a non-null list; it stays empty when
            // filtering is off.
            filteredOutItemChangesForFiles = new List<string>();

            if (filterOutItemChangesForFiles)
            {
                var itemChangesForFiles = session.GetItemChangesForFiles(changesFiltered);
                // The identifiers are kept so the caller knows which file items were left out of
                // this pass.
                filteredOutItemChangesForFiles.AddRange(itemChangesForFiles.Select(c => (c as ItemChange).ObjectIdentifier));

                if (itemChangesForFiles.Any())
                {
                    // Except also drops duplicate change objects from the remaining list, using
                    // their default equality.
                    changesFiltered = changesFiltered.Except(itemChangesForFiles).ToList();

                    MfLog.Trace(
                        $"{filteredOutItemChangesForFiles.Count} item changes are for files, skipping collecting " +
                        $"object version data for those because those will be collected in phase 2.");
                }
            }

            var dataObjects = new List<Result<ObjectVersionDataWrapper>>();
            foreach (var change in changesFiltered)
            {
                // Sometimes changes are out of scope (typically recycled content on site),
                // so we need to verify whether this change should be skipped or not
                if (this._websitesOutOfScope.Contains(change.WebId))
                {
                    continue;
                }

                var objectResult = this.TryGetObjectVersionData2(change, session);
                // A null result means the change was deliberately ignored. Failures are still
                // added, so the output can be shorter than the input but keeps every error.
                if (objectResult != null)
                {
                    dataObjects.Add(objectResult);
                }
            }

            if (skippedChanges == 0)
            {
                MfLog.Trace("Finished");
            }
            else
            {
                MfLog.Trace($"Finished, {skippedChanges} changes skipped because those will be collected during folder crawling.");
            }
            return dataObjects;
        }

        /// <summary>
        /// Maps each outcome to a result. Success wraps the data. Not-found, null-on-server and
        /// out-of-scope errors return null so the change is dropped. Any other exception becomes a
        /// failure result instead of stopping the whole batch.
        /// </summary>
        private Result<ObjectVersionDataWrapper> TryGetObjectVersionData2(IChange change, IObjectCollectionSession session)
        {
            try
            {
                var data = this.CollectObjectVersionDataForChangedObject(change, session);
                return Result<ObjectVersionDataWrapper>.Success(data);
            }
            catch (NotFoundException)
            {
                // This happens quite often for uncertain reasons, which we catch here.
                // At least sometimes the change remains when adding, moving and renaming a document quickly after each other.
                // In these cases we can ignore this exception.
                MfLog.Debug("The object related to the change " + change.ChangeToken + " of type " + change.ChangeTypeAsString + " was not found on the server. Ignoring the change.");
                return null;
            }
            catch (ServerObjectNullReferenceException)
            {
                // See the NotFoundException above.
                // This too happens quite often.
                // At least sometimes the change remains when adding, moving and renaming a document quickly after each other.
                // In these cases we can ignore this exception.
                MfLog.Debug("The object related to the change " + change.ChangeToken + " of type " + change.ChangeTypeAsString + " is null on the server. Ignoring the change.");
                return null;
            }
            catch (UrlOutOfScopeException e)
            {
                // Exception should not happen as changes to be processed should be out of allowed scope
                // as stated in Client_OperationCompletePending
                // This seems to be most likely a result of how recycled content is handled by SharePoint
                MfLog.Debug(e.Message);
                // Mutates the set passed in at construction, so later changes from this web, in
                // this call and in later calls using the same set, are skipped.
                _websitesOutOfScope.Add(change.WebId);
                return null;
            }
            catch (Exception ex)
            {
                return Result<ObjectVersionDataWrapper>.Failure(ex);
            }
        }

        /// <summary>
        /// Collects the object for the change, builds its identity from the change's web, and
        /// creates object data. The two true flags are passed to the data factory unchanged. The
        /// change's time then replaces the indexing info's last-change value before wrapping.
        /// </summary>
        private ObjectVersionDataWrapper CollectObjectVersionDataForChangedObject(IChange change, IObjectCollectionSession session)
        {
            var changedObject = this.CollectObjectsAssociatedWithChange(change, session);
            var id = this.CreateIdentityForChangedFile(session, changedObject, change.WebId);

            if (string.IsNullOrEmpty(changedObject.ParentFolderDisplayNameAsPath))
            {
                MfLog.Debug("Missing parent folder display name as path.");
            }

            var objectVersionData = this._objectDataFactory.CreateObjectData(changedObject, id, true, true);

            objectVersionData.IndexingInfo.LastChange = change.Time;

            var lastChange = objectVersionData.IndexingInfo.LastChange;

            // LastChange is nullable, so a missing value yields just ":" in the log text.
            // Otherwise the date and time are joined with a colon.
            var indexingInfoString = $"{lastChange?.ToShortDateString()}:{lastChange?.ToShortTimeString()}";
            
            MfLog.Debug($"Update indexinfo: id:{objectVersionData.Identity.Id}, indexinfo:{indexingInfoString}");

            return new ObjectVersionDataWrapper(objectVersionData, change);
        }

        private IObjectInfoCarrier CollectObjectsAssociatedWithChange(IChange change, IObjectCollectionSession session)
        {
            IObjectInfoCarrier changedObject = null;

            // Dispatches on the concrete change type to the matching session lookup. Any other
            // type throws NotImplementedException, which the caller turns into a failure result.
            switch (change)
            {
                case ItemChange itemChange:
                    changedObject = session.CollectObjectFromListItem(itemChange.WebId, itemChange.ListId, itemChange.ItemId, itemChange.ChangeTypeAsString);
                    break;
                case FileChange fileChange:
                    changedObject = session.CollectFileFromWeb(fileChange.WebId, fileChange.UniqueId, fileChange.ChangeTypeAsString);
                    break;
                case ListChange listChange:
                    changedObject = session.CollectList(listChange.WebId, listChange.ListId, listChange.ChangeTypeAsString);
                    break;
                case WebChange webChange:
                    changedObject = session.CollectWeb(webChange.WebId, true);
                    break;
                default:
                    throw new NotImplementedException("Identity extraction for " + change.GetType() + " is not supported");
            }

            // Runs after collection because it needs the collected object. Any exception it raises
            // reaches TryGetObjectVersionData2 and is mapped like other errors.
            HelperContainer.EnsureObjectIsNotBlacklisted(changedObject, this._blacklist);
            return changedObject;
        }

        /// <summary>
        /// Starts from the web's identity and adds the object's server URL. The item type is Folder
        /// when the object is a folder and Object otherwise.
        /// </summary>
        private ConnectorIdentity CreateIdentityForChangedFile(IObjectCollectionSession session, IObjectInfoCarrier file, Guid webId)
        {
            var id = this.GetConnectorIdentityFromWeb(webId, session);

            var type = file.IsFolder ? ItemType.Folder : ItemType.Object;
            return id.With(file.ServerUrl, itemType: type);
        }

        /// <summary>
        /// Collects the web again through the session, even for web changes that already collected
        /// it, and builds the identity from its server URL.
        /// </summary>
        private ConnectorIdentity GetConnectorIdentityFromWeb(Guid webId, IObjectCollectionSession session)
        {
            var web = session.CollectWeb(webId);
            MfLog.Debug($"Collected web {webId}. Relative server url: {web.ServerUrl.Value}");
            return _identityFactory.BuildForWeb(web.ServerUrl);
        }

        /// <summary>
        /// Only swaps the client; sessions already created keep the client they were built with.
        /// </summary>
        public void UpdateClient(ISharePointClientOnline client)
        {
            this.Client = client;
        }
    }
}
