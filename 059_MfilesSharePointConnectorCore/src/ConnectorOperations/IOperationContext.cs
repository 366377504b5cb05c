/*
 * Single disposable entry point for connector operations. It covers checkout, check-in, undo,
 * delete and undelete over lists of identities; folder, object and content retrieval; upload and
 * rename; recycle bin access; visibility and read-access checks; and user and group lookups. Each
 * batch method that takes stopOnError returns one ObjectOperationResult for the whole list, not
 * one result per item. Cancel is a member separate from Dispose.
 */
using System;
using System.Collections.Generic;
using Mfiles.SharePoint.Connector.Core.Adaptors.Other;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
    public interface IOperationContext : IDisposable
    {
        ObjectOperationResult CheckObjectsIn(IReadOnlyList<ObjectVersionIdentity> itemIdsToRelease, bool stopOnError);
        ObjectOperationResult CheckOutObjects(IReadOnlyList<ObjectVersionIdentity> itemIdsToLock, bool stopOnError);
        List<FolderDataResponse> CollectFolderData(IReadOnlyList<Identity> folderIds, FolderDataRequest folderRequest);
        List<RepositoryIcon> CollectIcons(IReadOnlyList<string> iconIds);
        /// <summary>
        /// Takes ObjectIdentity values, unlike the check-in and checkout methods, which take
        /// version identities; it also takes an ObjectVersionDataRequest.
        /// </summary>
        ObjectOperationResult DeleteObjects(IReadOnlyList<ObjectIdentity> itemIds, bool destroyPermanently, 
            bool stopOnError, ObjectVersionDataRequest request);
        FileContent GetFileContent(FileVersionIdentity identity);
        FolderContents GetFolderContents(FolderIdentity identity, ObjectVersionDataRequest objectDataRequest,
            FolderDataRequest folderDataRequest);
        /// <summary>
        /// Maps folder identities to Location values, returned as a list.
        /// </summary>
        List<Location> GetFoldersAsLocations(IReadOnlyList<FolderIdentity> folderIDs);
        List<ObjectVersionDataResponse> GetObjectData(IReadOnlyList<ObjectVersionIdentity> itemIds, 
            ObjectVersionDataRequest details);
        /// <summary>
        /// webUrl defaults to null, so a caller may ask for the recycle bin without naming a web.
        /// </summary>
        IRecycleBinAdaptor GetRecycleBin(string webUrl = null);
        string GetUserAccount();
        List<VersionVisibilityCheckResponse> GetVisibilityOfVersions(IReadOnlyList<ObjectVersionIdentity> versions);
        ObjectVersionData RenameItem(ObjectVersionIdentity identity, string newName, string newExtension);
        ObjectOperationResult UndeleteObjects(IReadOnlyList<ObjectVersionIdentity> itemIds, 
            bool stopOnError, 
            ObjectVersionDataRequest request);
        ObjectOperationResult UndoObjectCheckOuts(IReadOnlyList<ObjectVersionIdentity> itemIdsToDiscard, bool stopOnError);
        /// <summary>
        /// Takes content wrapped in IStreamWrapper and returns an ObjectVersionIdentity rather than
        /// object data.
        /// </summary>
        ObjectVersionIdentity UploadContent(ObjectVersionIdentity objectId, IStreamWrapper content);
        bool VerifyObjectCheckOuts(IReadOnlyList<ObjectVersionIdentity> itemIdsToVerifyCheckOutFor);
        /// <summary>
        /// Returns IEnumerable where its neighbours return List, so callers should not assume an
        /// indexable collection.
        /// </summary>
        IEnumerable<FileAccessCheckResponse> GetFileReadAccessForUser(IReadOnlyList<ObjectFileVersionIdentity> fileVersions);
        List<UserGroupData> GetAllUserGroupData(UserGroupDataRequest request);
        List<UserDataResponse> GetUserData(IReadOnlyList<UserIdentity> users, UserDataRequest request);
        List<UserGroupDataResponse> GetUserGroupData(IReadOnlyList<UserGroupIdentity> groups, UserGroupDataRequest request);
        /// <summary>
        /// Returns a single UserData rather than a list of responses, and takes no identities.
        /// </summary>
        UserData GetCurrentUserData(UserDataRequest request);
        void Cancel();
    }
}
