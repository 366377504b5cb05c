/*
 * Answers batched connector requests (check-in and check-out, delete, rename, upload, file
 * content, folder listings and locations, object metadata, version visibility, users and groups)
 * by looping over the given ids and calling helper objects and abstract hooks for each one.
 * Subclasses supply the hooks that load files, containers and principals, plus ExecuteQuery, which
 * is called after changes are queued. The constructor hands GetFile and ExecuteQuery to the shared
 * HelperContainer so its access coordinator and object deleter can call back into the subclass.
 * The batch loops share one CancellationTokenSource and check it before each item, so Cancel stops
 * a batch between items by throwing rather than by returning a partial result. Per-item failures
 * either become failed responses in the returned list or, where a stopOnError flag exists and is
 * true, end the batch early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.Logging;
using Mfiles.SharePoint.Connector.Core.Adaptors.Other;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Core.HelperClasses;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;
using Mfiles.SharePoint.Connector.Core.ExtensionMethods;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
    /// <summary>
    /// Base for a repository session's operation context: it holds the batching, error-collection
    /// and cancellation logic, and subclasses provide the data access behind the abstract members
    /// at the end of the class.
    /// </summary>
    public abstract class CoreOperationContext : IOperationContext, IDisposable
    {
        #region Fields

        /// <summary>
        /// Source of the factories that turn adaptor data into host data (folder data, object data,
        /// folder info, principals, connector identities); null is rejected in the constructor.
        /// </summary>
        public readonly IFactoryComplex FactoryComplex;
        protected readonly Configuration Configuration;
        private readonly HelperContainer _helperContainer;
        /// <summary>
        /// Built once from the filtering settings in the constructor and handed to each
        /// ContentCollector that GetFolderContents creates.
        /// </summary>
        protected HashSet<string> _blacklist;
        /// <summary>
        /// Set by the first Dispose call so that later Dispose and Cancel calls return early.
        /// </summary>
        private bool isDisposed;

        #endregion Fields

        #region Properties

        /// <summary>
        /// One token source for the context's whole lifetime; after Cancel, every later batch call
        /// on this context throws at its first item.
        /// </summary>
        protected CancellationTokenSource CancellationTokenSource { get; } = new CancellationTokenSource();
        #endregion Properties

        /// <summary>
        /// The helper container is used before any null check on it, so a null container throws
        /// NullReferenceException here; only factoryComplex is checked through EnsureNotNull.
        /// </summary>
        protected CoreOperationContext(IClientAdaptor client, Configuration configuration, HelperContainer helperContainer, IFactoryComplex factoryComplex)
        {
            Configuration = configuration;
            _helperContainer = helperContainer;
            // These are method-group delegates, so the helpers call this instance's subclass
            // overrides later, when they run.
            _helperContainer.SetFileCollectionMethod(GetFile);
            _helperContainer.SetQueryExecutionMethod(ExecuteQuery);
            FactoryComplex = factoryComplex.EnsureNotNull(nameof(factoryComplex));
            _blacklist = configuration.Filtering.CreateBlackList();
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed cleanup runs only when disposing is true; the isDisposed guard makes repeated
        /// calls harmless.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }

            if (disposing)
            {
                CancellationTokenSource.Dispose();
            }

            isDisposed = true;
        }

        #endregion IDisposable

        /// <summary>
        /// Returning early after Dispose avoids calling Cancel on a disposed
        /// CancellationTokenSource, which would throw ObjectDisposedException.
        /// </summary>
        public void Cancel()
        {
            if (isDisposed)
            {
                return;
            }
            CancellationTokenSource.Cancel();
        }

        /// <summary>
        /// The login name is read once before the loop and passed to every check-in. With
        /// stopOnError true, the failing response itself is not in the returned list: for three ids
        /// where the second fails, the result holds only the first response plus the second one's
        /// exception. With stopOnError false, failed responses are added and the result is still
        /// built as successful.
        /// </summary>
        public ObjectOperationResult CheckObjectsIn(IReadOnlyList<ObjectVersionIdentity> itemIdsToCheckIn, bool stopOnError)
        {
            // The coordinator is read once, so every item in this batch uses the same helper
            // instance.
            IAccessCoordinator operator_ = _helperContainer.AccessCoordinator;
            string currentUser = GetCurrentUser().LoginName;

            List<UpdatedObjectVersionDataResponse> returnData = new List<UpdatedObjectVersionDataResponse>();

            foreach (var item in itemIdsToCheckIn)
            {
                CancellationTokenSource.Token.ThrowIfCancellationRequested();

                UpdatedObjectVersionDataResponse checkInResponse = operator_.CheckFileIn(item, currentUser);

                if (checkInResponse.Error != null)
                {
                    // Check-in failures are logged at warning level, while the other batch methods
                    // log their failures at debug level.
                    MfLog.Warn("ERROR: " + checkInResponse.Error.Message);

                    if (stopOnError == true)
                    {
                        MfLog.Debug("Stopping the check in operation");

                        return ResultCreator.CreateObjectOperationResultForFailedOperation(returnData, checkInResponse.Error.Exception);
                    }
                    MfLog.Debug("Continuing the check in operation");
                }

                returnData.Add(checkInResponse);
            }

            return ResultCreator.CreateObjectOperationResultForSuccessfulOperation(returnData);
        }

        /// <summary>
        /// Follows the same stop-or-continue pattern as CheckObjectsIn, but without a current-user
        /// argument; on stop, the failing response is left out of the list.
        /// </summary>
        public ObjectOperationResult CheckOutObjects(IReadOnlyList<ObjectVersionIdentity> itemIdsToCheckOut, bool stopOnError)
        {
            IAccessCoordinator operator_ = _helperContainer.AccessCoordinator;
            List<UpdatedObjectVersionDataResponse> returnData = new List<UpdatedObjectVersionDataResponse>();

            foreach (var itemId in itemIdsToCheckOut)
            {
                CancellationTokenSource.Token.ThrowIfCancellationRequested();

                UpdatedObjectVersionDataResponse checkOutResponse = operator_.CheckFileOut(itemId);

                if (checkOutResponse.Error != null)
                {
                    MfLog.Debug("ERROR: " + checkOutResponse.Error.Message);

                    if (stopOnError == true)
                    {
                        MfLog.Debug("Stopping the check out operation");

                        return ResultCreator.CreateObjectOperationResultForFailedOperation(returnData, checkOutResponse.Error.Exception);
                    }
                    MfLog.Debug("Continuing the check out operation");
                }
                returnData.Add(checkOutResponse);
            }
            return ResultCreator.CreateObjectOperationResultForSuccessfulOperation(returnData);
        }

        /// <summary>
        /// GetFolderData turns exceptions into failed responses, so the result has one entry per
        /// id, in the same order; only cancellation escapes as an exception.
        /// </summary>
        public List<FolderDataResponse> CollectFolderData(IReadOnlyList<Identity> folderIds, FolderDataRequest folderRequest)
        {
            List<FolderDataResponse> folderDatas = new List<FolderDataResponse>();

            foreach (Identity identity in folderIds)
            {
                CancellationTokenSource.Token.ThrowIfCancellationRequested();
                // Only the Id of the incoming identity is carried over into the FolderIdentity.
                FolderIdentity folderIdentity = new FolderIdentity(identity.Id);
                var folderData = GetFolderData(folderIdentity, folderRequest);
                folderDatas.Add(folderData);
            }

            return folderDatas;
        }

        /// <summary>
        /// Ids are looked up as names of the IconManager.Icons enum. An id that parses but has no
        /// dictionary entry is logged and skipped, so the result can be shorter than the input.
        /// </summary>
        public List<RepositoryIcon> CollectIcons(IReadOnlyList<string> iconIds)
        {
            List<RepositoryIcon> icons = new List<RepositoryIcon>();
            foreach (string id in iconIds)
            {
                CancellationTokenSource.Token.ThrowIfCancellationRequested();

                var iconDict = IconManager.IconDictionary;
                // Enum.Parse is case-sensitive here and throws ArgumentException for text that is
                // neither an enum name nor a number, which ends the whole call rather than
                // skipping that id.
                iconDict.TryGetValue((IconManager.Icons)Enum.Parse(typeof(IconManager.Icons), id), out RepositoryIcon icon);
                if (icon != null)
                {
                    icons.Add(icon);
                }
                else
                {
                    MfLog.Warn($"Icon id '{id}' not found");
                }
            }
            return icons;
        }

        /// <summary>
        /// Unlike the check-in methods, each response is added before its success is checked, so on
        /// a stop the failing item's response is the last entry in the list.
        /// </summary>
        public ObjectOperationResult DeleteObjects(IReadOnlyList<ObjectIdentity> itemIds, bool destroyPermanently, bool stopOnError, ObjectVersionDataRequest request)
        {
            List<UpdatedObjectVersionDataResponse> returnData = new List<UpdatedObjectVersionDataResponse>();
            IObjectDeleter operator_ = _helperContainer.ObjectDeleter;

            foreach (var item in itemIds)
            {
                // The cast throws InvalidCastException for any identity that is not an
                // ObjectVersionIdentity, and this happens before the cancellation check.
                var identity = (ObjectVersionIdentity)item;

                CancellationTokenSource.Token.ThrowIfCancellationRequested();

                UpdatedObjectVersionDataResponse deleteResponse = operator_.DeleteObject(identity, destroyPermanently);
                returnData.Add(deleteResponse);

                if (!deleteResponse.Successful)
                {
                    MfLog.Debug("ERROR: " + deleteResponse.Error.Message);

                    if (stopOnError == true)
                    {
                        MfLog.Debug("Stopping the delete operation");

                        return ResultCreator.CreateObjectOperationResultForFailedOperation(returnData, deleteResponse.Error.Exception);
                    }
                    MfLog.Debug("Continuing the delete operation");
                }
            }
            return ResultCreator.CreateObjectOperationResultForSuccessfulOperation(returnData);
        }

        /// <summary>
        /// The object type is fixed to "Document". A request for the latest version uses the
        /// current UTC time in place of a version id; a specific version carries its FileVersionId
        /// and SortKey.
        /// </summary>
        public FileContent GetFileContent(FileVersionIdentity identity)
        {
            ObjectVersionIdentity versionIdentity;

            if (identity.IsLatest)
            {
                versionIdentity = new ObjectVersionIdentity("Document", identity.Id, DateTime.UtcNow);
            }
            else
            {
                versionIdentity = new ObjectVersionIdentity("Document", identity.Id, identity.FileVersionId, identity.SortKey);
            }

            IConnectorFile connectorFile = GetFile(versionIdentity, null);

            IFileAdaptor file = connectorFile.File;
            // The calls run in a fixed order: prepare the file for streaming, run ExecuteQuery,
            // then ask for the stream. GetStream is therefore reached only after the query has
            // run.
            file.SetupForStreaming();

            ExecuteQuery();

            Stream fileContentStream = file.GetStream();

            ObjectVersionInfo objectVersionInfo = connectorFile.ObjectVersionInfo;
            // Only the first file listed in the version info is paired with the returned stream.
            ObjectFileInfo objectFileInfo = objectVersionInfo.Files[0];

            return new FileContent(objectVersionInfo, objectFileInfo.Identity, fileContentStream);
        }

        /// <summary>
        /// Loads the container with its children (includeChildren is true) and lets a fresh
        /// ContentCollector build the folder and object entries, using the blacklist created in the
        /// constructor.
        /// </summary>
        public FolderContents GetFolderContents(FolderIdentity identity, ObjectVersionDataRequest objectDataRequest, FolderDataRequest folderDataRequest)
        {
            IContainer container = GetContainer(identity, objectDataRequest, folderDataRequest, true, CancellationTokenSource.Token);
            ContentCollector contentCollector = new ContentCollector(FactoryComplex.FolderDataFactory, FactoryComplex.ObjectDataFactory, _blacklist);
            return contentCollector.CollectContainerContents(container, objectDataRequest, folderDataRequest);
        }

        public List<Location> GetFoldersAsLocations(IReadOnlyList<FolderIdentity> folderIDs)
        {
            List<Location> folderLocations = new List<Location>();

            foreach (FolderIdentity identity in folderIDs)
            {
                CancellationTokenSource.Token.ThrowIfCancellationRequested();

                Location folderLocation;
                // The reserved recycle-bin id matches in any letter case and gets a synthetic
                // location without a repository lookup.
                if (identity.Id.EqualsCaseInsensitive("__RECYCLE_BIN__"))
                {
                    folderLocation = CreateLocationForRecycleBin();
                }
                else
                {
                    // Builds a request with empty property lists that marks only the location part
                    // as needed, so the container lookup loads just enough data to build a path,
                    // name and icon.
                    HostObjectVersionDataRequest request = new HostObjectVersionDataRequest(new RepositoryConnectorConfiguration<Configuration>().Declaration, new List<string>().AsReadOnly(), new List<string>().AsReadOnly());
                    request.SetLocationRequest(RequestPartUsage.Needed);
                    
                    // No folder data request is given and children are not loaded, because only
                    // this folder's own location is wanted.
                    IContainer containerWithLocation = GetContainer(identity, request, null, false, CancellationTokenSource.Token);

                    FolderInfo folderInfo = this.FactoryComplex.FolderInfoFactory.CreateFolderInfo(containerWithLocation.ObjectInfoCarrier, containerWithLocation.Identity);
                    folderLocation = new Location(folderInfo.Path, folderInfo.Name, folderInfo.IconId);
                }

                folderLocations.Add(folderLocation);
            }
            return folderLocations;
        }

        /// <summary>
        /// Each id yields exactly one response, in input order. Exceptions during collection become
        /// failed responses through GuaranteeConnectorException.
        /// </summary>
        public List<ObjectVersionDataResponse> GetObjectData(IReadOnlyList<ObjectVersionIdentity> itemIds, ObjectVersionDataRequest request)
        {
            List<ObjectVersionDataResponse> returnData = new List<ObjectVersionDataResponse>();

            foreach (var item in itemIds)
            {
                CancellationTokenSource.Token.ThrowIfCancellationRequested();

                // Building the connector identity happens outside the try, so an exception here
                // ends the whole call instead of producing a failed response.
                ConnectorIdentity connectorIdentity = this.FactoryComplex.ConnectorIdentityFactory.BuildConnectorIdentityFromIdentity(item);
                ItemType type = connectorIdentity.ItemType;

                try
                {
                    ObjectVersionData objectVersionData;
                    switch (type)
                    {
                        case ItemType.Object:
                            objectVersionData = CollectObjectVersionDataFromFile(request, item);
                            break;

                        case ItemType.Folder:
                            objectVersionData = CollectObjectVersionDataFromFolder(request, connectorIdentity);
                            break;

                        default:
                            // Any item type other than Object or Folder is thrown here and caught
                            // below, where it becomes a failed response for that id.
                            throw new ArgumentOutOfRangeException();
                    }
                    returnData.Add(ResponseCreator.CreateSuccessfulObjectDataResponse(item, objectVersionData));
                }
                catch (Exception e)
                {
                    ConnectorException guaranteedException = GuaranteeConnectorException(e);
                    returnData.Add(ResponseCreator.CreateFailedObjectDataResponse(item, guaranteedException));
                }
            }

            return returnData;
        }

        /// <summary>
        /// Wraps the object request in a folder data request: permissions usage is copied from the
        /// caller's request, and the object data part is marked needed.
        /// </summary>
        private ObjectVersionData CollectObjectVersionDataFromFolder(ObjectVersionDataRequest request, ConnectorIdentity connectorIdentity)
        {
            var repositoryConnectorConfiguration = new RepositoryConnectorConfiguration<Configuration>();
            HostFolderDataRequest hostFolderDataRequest = new HostFolderDataRequest(repositoryConnectorConfiguration.Declaration);
            hostFolderDataRequest.SetPermissionsRequest(request.Permissions.Usage);

            // The cast throws InvalidCastException if the caller's request is not a
            // HostObjectVersionDataRequest; GetObjectData catches it and records a failed
            // response.
            hostFolderDataRequest.SetObjectDataRequest(RequestPartUsage.Needed, (HostObjectVersionDataRequest)request);

            FolderDataResponse folderDataResponse = GetFolderData(IdentityConversion.AsFolderIdentity(connectorIdentity), hostFolderDataRequest);

            if (folderDataResponse.Successful)
            {
                return folderDataResponse.Result.ObjectData;
            }
            // Rethrowing the stored exception lets the caller's catch turn a failed folder lookup
            // into a failed object response.
            throw folderDataResponse.Error.Exception;
        }

        private ObjectVersionData CollectObjectVersionDataFromFile(ObjectVersionDataRequest request, ObjectVersionIdentity identity)
        {
            IConnectorFile connectorFile = GetFile(identity, request);

            return connectorFile.ObjectVersionData;
        }

        /// <summary>
        /// Returns the current user's email rather than the login name; RenameItem compares against
        /// this value.
        /// </summary>
        public string GetUserAccount()
        {
            IPrincipalAdaptor principal = GetCurrentUser();
            return principal.Email;
        }

        /// <summary>
        /// Each id runs its own single-item GetObjectData call, so the results line up one-to-one
        /// with the input ids.
        /// </summary>
        public List<VersionVisibilityCheckResponse> GetVisibilityOfVersions(IReadOnlyList<ObjectVersionIdentity> idsToCheck)
        {
            List<VersionVisibilityCheckResponse> returnData = new List<VersionVisibilityCheckResponse>();

            foreach (ObjectVersionIdentity item in idsToCheck)
            {
                CancellationTokenSource.Token.ThrowIfCancellationRequested();

                VersionVisibilityCheckResponse response = GetVersionVisibilityToUser(item);
                returnData.Add(response);
            }
            return returnData;
        }

        /// <summary>
        /// Refuses to rename a file that is checked out by anyone whose email differs from the
        /// current user's. Otherwise it moves the file within the same folder, sets Title to the
        /// new name, updates the list item, and runs one ExecuteQuery for all of these changes.
        /// </summary>
        public ObjectVersionData RenameItem(ObjectVersionIdentity identity, string newName, string newExtension)
        {
            IConnectorFile connectorFile = GetFile(identity, null);

            IFileAdaptor file = connectorFile.File;
            // An empty or null new extension keeps the file's current Extension value.
            string extension = string.IsNullOrEmpty(newExtension) == true ? file.Extension : newExtension;

            if (file.IsCheckedOut && !(file.CheckedOutByUser.Email == GetUserAccount()))
            {
                throw new AlreadyLockedException("File is checked out by " + file.CheckedOutByUser.LoginName);
            }

            // For example, FileDirRef "/sites/a/Docs", newName "Report" and newExtension "pdf"
            // give "/sites/a/Docs/Report.pdf".
            string newUrl = file.FileDirRef + "/" + newName + "." + extension;

            file.MoveTo(newUrl, MoveOperationType.None);

            file.Title = newName;
            file.ListItemAllFields.Update();

            ExecuteQuery();

            // The identity is rebuilt with the new URL and the current UTC time, so the re-fetch
            // below reads the renamed file's latest state instead of the old path.
            ObjectVersionIdentity renamedIdentity =
                IdentityConversion.AsObjectVersionIdentity(
                        this.FactoryComplex.ConnectorIdentityFactory.BuildConnectorIdentityFromIdentity(identity)
                            .With(new SharePointUrl(newUrl))
                        ,
                        DateTime.UtcNow
                    );

            return GetFile(renamedIdentity, null).ObjectVersionData;
        }

        /// <summary>
        /// Always throws; nothing in the arguments is examined.
        /// </summary>
        public ObjectOperationResult UndeleteObjects(IReadOnlyList<ObjectVersionIdentity> itemIds, bool stopOnError, ObjectVersionDataRequest request)
        {
            throw new ConnectorException("You can't undelete SharePoint objects with M-Files. Please try to recover the content in SharePoint.");
        }

        /// <summary>
        /// Follows the same pattern as CheckObjectsIn, with the current login name passed to each
        /// undo; on stop, the failing response is left out of the list.
        /// </summary>
        public ObjectOperationResult UndoObjectCheckOuts(IReadOnlyList<ObjectVersionIdentity> itemIdsToUndoCheckOutFor, bool stopOnError)
        {
            IAccessCoordinator operator_ = _helperContainer.AccessCoordinator;
            string currentUser = GetCurrentUser().LoginName;
            List<UpdatedObjectVersionDataResponse> returnData = new List<UpdatedObjectVersionDataResponse>();

            foreach (var item in itemIdsToUndoCheckOutFor)
            {
                CancellationTokenSource.Token.ThrowIfCancellationRequested();

                UpdatedObjectVersionDataResponse undoCheckOutResponse = operator_.UndoFileCheckOut(item, currentUser);

                if (undoCheckOutResponse.Error != null)
                {
                    MfLog.Debug("ERROR: " + undoCheckOutResponse.Error.Message);

                    if (stopOnError == true)
                    {
                        MfLog.Debug("Stopping the undo check out operation");

                        return ResultCreator.CreateObjectOperationResultForFailedOperation(returnData, undoCheckOutResponse.Error.Exception);
                    }
                    MfLog.Debug("Continuing the undo check out operation");
                }
                returnData.Add(undoCheckOutResponse);
            }
            return ResultCreator.CreateObjectOperationResultForSuccessfulOperation(returnData);
        }

        /// <summary>
        /// Non-seekable input is first buffered fully in memory so its length can be measured; the
        /// length then picks one of the two abstract upload paths.
        /// </summary>
        public ObjectVersionIdentity UploadContent(ObjectVersionIdentity objectId, IStreamWrapper content)
        {
            IStreamWrapper seekableStream = ConvertToSeekableStream(content);

            // 10_485_760 bytes is 10 × 1024 × 1024. A stream of 10_485_759 bytes goes through
            // UploadSmallFile, and one of exactly 10_485_760 bytes goes through UploadBigFile.
            long tenMegaBytes = 10_485_760;

            IConnectorFile uploadedFile;
            if (GetSizeOfStream(seekableStream) < tenMegaBytes)
            {
                uploadedFile = UploadSmallFile(objectId, seekableStream);
            }
            else
            {
                uploadedFile = UploadBigFile(objectId, seekableStream);
            }

            return uploadedFile.ObjectVersionIdentity;
        }

        /// <summary>
        /// Stops at the first id whose check-out fails verification and returns false, so later ids
        /// are not checked; an empty list returns true.
        /// </summary>
        public bool VerifyObjectCheckOuts(IReadOnlyList<ObjectVersionIdentity> itemIdsToVerifyCheckOutFor)
        {
            IAccessCoordinator operator_ = _helperContainer.AccessCoordinator;
            foreach (var item in itemIdsToVerifyCheckOutFor)
            {
                CancellationTokenSource.Token.ThrowIfCancellationRequested();

                if (operator_.VerifyCheckOut(item) == false)
                {
                    return false;
                }
            }
            return true;
        }

        public IEnumerable<FileAccessCheckResponse> GetFileReadAccessForUser(IReadOnlyList<ObjectFileVersionIdentity> fileVersions)
        {
            var idsToCheck = ConvertFileIdentitiesToObjectIdentities(fileVersions);
            // One visibility result comes back per requested version, in request order, so two
            // file versions of the same object each get the result of their own version.
            var checkedVersions = GetVisibilityOfVersions(idsToCheck);

            var returnData = new List<FileAccessCheckResponse>();

            // Zip pairs each requested file with the visibility result at the same position.
            foreach (var (file, checkedVersionVisibility) in fileVersions.Zip(checkedVersions, (f, c) => (f, c)))
            {
                FileAccessCheckResponse response = checkedVersionVisibility.Visible
                    ? FileAccessCheckResponse.CreateReadAllowed(file)
                    : FileAccessCheckResponse.CreateReadDenied(file);
                // The visibility error is copied in both the allowed and denied cases;
                // GetVersionVisibilityToUser leaves it unset for NotFound and Forbidden failures.
                response.Error = checkedVersionVisibility.Error;

                returnData.Add(response);
            }

            return returnData;
        }

        /// <summary>
        /// Returns every site group except those that ShouldGroupBeIgnored filters out under the
        /// DisableSharingLinks setting, followed by the synthetic site-administrators group.
        /// </summary>
        public List<UserGroupData> GetAllUserGroupData(UserGroupDataRequest request)
        {
            IEnumerable<IPrincipalAdaptor> siteGroups = GetSiteGroups(request);
            bool disableSharingLinks = this.Configuration.AdvancedSettings.DisableSharingLinks;
            List<UserGroupData> userGroupDataList = new List<UserGroupData>();

            foreach(IPrincipalAdaptor principalAdaptor in siteGroups)
            {
                if(principalAdaptor.ShouldGroupBeIgnored(disableSharingLinks))
                {
                    continue;
                }

                UserGroupData userGroupData = this.FactoryComplex.PrincipalFactory.CreateUserGroupData(principalAdaptor, request);
                userGroupDataList.Add(userGroupData);
            }

            // Special group is added to cover all site collection administrators.
            // This won't work with representative credentials that are not site collection administrators.
            bool failedToIncludeMembers;
            // When members are not requested, failedToIncludeMembers stays false and the group is
            // added with no member lists.
            UserGroupData siteAdministrators = CreateSiteAdministratorsGroupData(request.Members.Usage != RequestPartUsage.Ignored, out failedToIncludeMembers);
            if (failedToIncludeMembers)
            {
                string errorMessage = "The user principal authorized for background operations does not have site administrator rights, " +
                    "so 'Site Collection Administrators' group is skipped during synchronization. This could result to limited access for some users. " +
                    "To fix this we recommend to configure SharePoint app-only principal for indexer user.";
                // On failure, the group is left out of the result and an error entry is written to
                // the Windows Application event log instead of being thrown.
                using (var eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "M-Files Connector for SharePoint Online";
                    eventLog.WriteEntry(errorMessage, EventLogEntryType.Error, 3);
                }
            }
            else
            {
                userGroupDataList.Add(siteAdministrators);
            }
            return userGroupDataList;
        }

        /// <summary>
        /// Group memberships are loaded for each user only when the request does not mark them
        /// Ignored. Per-user exceptions become failed responses, so each id gets one response.
        /// </summary>
        public List<UserDataResponse> GetUserData(IReadOnlyList<UserIdentity> userIds, UserDataRequest request)
        {
            List<UserDataResponse> data = new List<UserDataResponse>();

            foreach (UserIdentity userId in userIds)
            {
                CancellationTokenSource.Token.ThrowIfCancellationRequested();
                try
                {
                    IPrincipalAdaptor user = GetUser(userId.Id, request.Memberships.Usage != RequestPartUsage.Ignored);
                    UserData userData = this.FactoryComplex.PrincipalFactory.CreateUserData(user, request);
                    data.Add(ResponseCreator.CreateUserDataForSuccessfulOperation(userId, userData));
                }
                catch (Exception e)
                {
                    ConnectorException guaranteedException = GuaranteeConnectorException(e);
                    data.Add(ResponseCreator.CreateUserDataForFailedOperation(userId, guaranteedException));
                }
            }
            return data;
        }

        public List<UserGroupDataResponse> GetUserGroupData(IReadOnlyList<UserGroupIdentity> groupIds, UserGroupDataRequest request)
        {
            List<UserGroupDataResponse> data = new List<UserGroupDataResponse>();

            foreach (UserGroupIdentity groupId in groupIds)
            {
                CancellationTokenSource.Token.ThrowIfCancellationRequested();
                try
                {
                    UserGroupData userGroupData;
                    // The synthetic group id must match exactly, including case.
                    if (groupId.Id == "__SITE_ADMINS__")
                    {
                        bool failedToIncludeMembers;
                        userGroupData = CreateSiteAdministratorsGroupData(request.Members.Usage != RequestPartUsage.Ignored, out failedToIncludeMembers);
                        if (failedToIncludeMembers)
                        {
                            // Here a failure to load members still returns the group, with empty
                            // member lists, whereas GetAllUserGroupData drops the group in that
                            // case.
                            userGroupData.Members = new UserGroupMembers();
                        }
                    }
                    else
                    {
                        IPrincipalAdaptor group = GetGroup(groupId.Id, request.Members.Usage != RequestPartUsage.Ignored);
                        if (group.ShouldGroupBeIgnored(Configuration.AdvancedSettings.DisableSharingLinks))
                        {
                            // A group that the ignore rule filters out is reported as not found,
                            // which matches its absence from GetAllUserGroupData.
                            throw new NotFoundException();
                        }
                        userGroupData = this.FactoryComplex.PrincipalFactory.CreateUserGroupData(group, request);
                    }

                    data.Add(ResponseCreator.CreateUserGroupDataForSuccessfulOperation(groupId, userGroupData));
                }
                catch (Exception e)
                {
                    ConnectorException guaranteedException = GuaranteeConnectorException(e);
                    data.Add(ResponseCreator.CreateUserGroupDataForFailedOperation(groupId, guaranteedException));
                }
            }
            return data;
        }

        /// <summary>
        /// Memberships are loaded only when the request does not mark them Ignored.
        /// </summary>
        public UserData GetCurrentUserData(UserDataRequest request)
        {
            IPrincipalAdaptor currentUser = GetCurrentUser(request.Memberships.Usage != RequestPartUsage.Ignored);
            return this.FactoryComplex.PrincipalFactory.CreateUserData(currentUser, request);
        }

        #region Private Methods

        /// <summary>
        /// Members stays null when includeMembers is false. Any exception while listing or
        /// converting members sets the out flag, and the group may then hold only the members added
        /// before the failure.
        /// </summary>
        private UserGroupData CreateSiteAdministratorsGroupData(bool includeMembers, out bool failedToIncludeMembers)
        {
            UserGroupInfo info = new UserGroupInfo(new UserGroupIdentity("__SITE_ADMINS__"), "Site Collection Administrators");
            UserGroupData siteAdministrators = new UserGroupData(info.Identity);
            siteAdministrators.UserGroupInfo = info;
            failedToIncludeMembers = false;
            try
            {
                if (includeMembers)
                {
                    IEnumerable<IPrincipalAdaptor> members = GetSiteAdministrators();
                    siteAdministrators.Members = new UserGroupMembers();
                    foreach (IPrincipalAdaptor member in members)
                    {
                        Subject subject = this.FactoryComplex.PrincipalFactory.CreateSubject(member);
                        // User subjects are always added; other subjects are added as groups only
                        // when the member passes the same ignore rule used for site groups.
                        if (subject is UserSubject)
                        {
                            siteAdministrators.Members.Users.Add(subject as UserSubject);
                        }
                        else if (!member.ShouldGroupBeIgnored(Configuration.AdvancedSettings.DisableSharingLinks))
                        {
                            siteAdministrators.Members.Groups.Add(subject as UserGroupSubject);
                        }
                    }
                }
            }
            catch (Exception)
            {
                failedToIncludeMembers = true;
            }
            return siteAdministrators;
        }

        /// <summary>
        /// A latest file version maps to a latest object identity; a specific one carries its
        /// FileVersionId and SortKey. The object type comes from the file identity, unlike
        /// GetFileContent, which uses a fixed type.
        /// </summary>
        private List<ObjectVersionIdentity> ConvertFileIdentitiesToObjectIdentities(IEnumerable<ObjectFileVersionIdentity> fileIdentities)
        {
            var objectIdentities = new List<ObjectVersionIdentity>();
            foreach (ObjectFileVersionIdentity fileIdentity in fileIdentities)
            {
                ObjectVersionIdentity objectIdentity;

                if (fileIdentity.FileVersionIdentity.IsLatest)
                {
                    objectIdentity = Latest.ObjectVersionIdentity(fileIdentity.ObjectIdentity.Type, fileIdentity.Id);
                }
                else
                {
                    objectIdentity = new ObjectVersionIdentity(fileIdentity.ObjectIdentity.Type, fileIdentity.Id, fileIdentity.FileVersionIdentity.FileVersionId, fileIdentity.FileVersionIdentity.SortKey);
                }
                objectIdentities.Add(objectIdentity);
            }
            return objectIdentities;
        }

        /// <summary>
        /// Throws for non-seekable streams; UploadContent converts its input first, so it never
        /// reaches this branch.
        /// </summary>
        protected long GetSizeOfStream(IStreamWrapper stream)
        {
            if (stream.CanSeek)
            {
                return stream.Length;
            }

            throw new NotImplementedException("Can't get the size of the Stream base class");
        }

        /// <summary>
        /// A seekable stream is returned as it is. Otherwise the remaining content is copied into a
        /// new MemoryStream and wrapped, so the whole upload is held in memory.
        /// </summary>
        private IStreamWrapper ConvertToSeekableStream(IStreamWrapper stream)
        {
            if (stream.CanSeek)
            {
                return stream;
            }

            MfLog.Debug("Stream is not seekable. Converting to memory stream");
            MemoryStream result = new MemoryStream();
            stream.CopyTo(result);
            return new StreamWrapper(result);
        }

        /// <summary>
        /// The path holds the reserved id as its only folder; the display name is "Recycle bin" and
        /// the icon id is the FolderIcon enum name.
        /// </summary>
        private Location CreateLocationForRecycleBin()
        {
            const string uniqueId = "__RECYCLE_BIN__";
            FolderIdentity[] path =

            {
                new FolderIdentity(uniqueId),
            };

            RepositoryPath recycleBinPath = RepositoryPath.ToFolder("Recycle bin", path);

            return new Location(recycleBinPath, "Recycle bin", IconManager.Icons.FolderIcon.ToString() ?? "");
        }

        /// <summary>
        /// Passes no object request and skips children. Any exception becomes a failed response for
        /// this identity instead of propagating.
        /// </summary>
        private FolderDataResponse GetFolderData(FolderIdentity identity, FolderDataRequest folderRequest)
        {
            FolderDataResponse response;
            try
            {
                IContainer container = GetContainer(identity, null, folderRequest, false, CancellationTokenSource.Token);
                FolderData folderData = this.FactoryComplex.FolderDataFactory.CreateFolderData(container.ObjectInfoCarrier, folderRequest, container.Identity);
                response = ResponseCreator.CreateFolderDataForSuccessfulOperation(identity, folderData);
            }
            catch (Exception e)
            {
                ConnectorException guaranteedException = GuaranteeConnectorException(e);
                response = ResponseCreator.CreateFolderDataForFailedOperation(identity, guaranteedException);
            }
            return response;
        }

        /// <summary>
        /// Uses an empty request with a null declaration because only success and the returned
        /// identity matter. A request for the latest version, or an exact identity match, counts as
        /// visible; any other successful result means a different version is visible.
        /// </summary>
        private VersionVisibilityCheckResponse GetVersionVisibilityToUser(ObjectVersionIdentity identity)
        {
            ObjectVersionDataRequest request = new HostObjectVersionDataRequest(null, new List<string>().AsReadOnly(), new List<string>().AsReadOnly());
            ObjectVersionDataResponse objectDataResponse = GetObjectData(new List<ObjectVersionIdentity> { identity }, request).First();
            VersionVisibilityCheckResponse response;
            if (objectDataResponse.Successful)
            {
                response = identity.IsLatest || identity.Equals(objectDataResponse.Result.Identity)
                    ? VersionVisibilityCheckResponse.CreateVisible(identity, objectDataResponse.Result.Identity)
                    : VersionVisibilityCheckResponse.CreateAnotherVersionVisible(identity, objectDataResponse.Result.ObjectVersionInfo);
            }
            else
            {
                response = VersionVisibilityCheckResponse.CreateObjectNotVisible(identity);
                // NotFound and Forbidden count as plain invisibility with no error attached; every
                // other error type is passed on to the caller.
                HashSet<ErrorType> ignoredErrors = new HashSet<ErrorType>
                {
                    ErrorType.NotFound,
                    ErrorType.Forbidden
                };
                ErrorType errorType = objectDataResponse.Error.Type;
                if (!ignoredErrors.Contains(errorType))
                {
                    response.Error = objectDataResponse.Error;
                }
            }

            return response;
        }

        #endregion Private Methods

        #region Abstraction Methods

        public abstract IRecycleBinAdaptor GetRecycleBin(string webUrl = null);

        protected abstract IEnumerable<IPrincipalAdaptor> GetSiteGroups(UserGroupDataRequest request);

        protected abstract IPrincipalAdaptor GetGroup(string groupId, bool includeMembers);

        protected abstract IPrincipalAdaptor GetUser(string userId, bool includeGroupMemberships);

        protected abstract IEnumerable<IPrincipalAdaptor> GetSiteAdministrators();

        /// <summary>
        /// Called after queued changes or setup, as in GetFileContent and RenameItem, and also
        /// handed to the helper container in the constructor.
        /// </summary>
        protected abstract void ExecuteQuery();

        /// <summary>
        /// includeChildren is true only for GetFolderContents; the two request arguments may be
        /// null.
        /// </summary>
        protected abstract IContainer GetContainer(FolderIdentity folderIdentity, ObjectVersionDataRequest objectDataRequest, FolderDataRequest folderDataRequest, bool includeChildren, CancellationToken cancellationToken);

        protected abstract IPrincipalAdaptor GetCurrentUser(bool includeGroupMemberships = false);

        /// <summary>
        /// The request may be null, as in GetFileContent and RenameItem, where only the file and
        /// its version info are used.
        /// </summary>
        protected abstract IConnectorFile GetFile(ObjectVersionIdentity identity, ObjectVersionDataRequest request);

        /// <summary>
        /// Turns any exception into the ConnectorException that gets stored in failed responses.
        /// </summary>
        protected abstract ConnectorException GuaranteeConnectorException(Exception e);

        /// <summary>
        /// Used by UploadContent for seekable content of at least 10_485_760 bytes; UploadSmallFile
        /// takes anything smaller.
        /// </summary>
        protected abstract IConnectorFile UploadBigFile(ObjectVersionIdentity identity, IStreamWrapper content);

        protected abstract IConnectorFile UploadSmallFile(ObjectVersionIdentity identity, IStreamWrapper content);

        #endregion Abstraction Methods
    }
}
