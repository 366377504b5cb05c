using System;
using System.Collections.Generic;
using System.IO;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.Connectors.Wrapping
{
	/// <summary>
	/// Serves the folders of a repository (the extensibility contracts name no such interface; the sessions call it).
	/// </summary>
	public interface IFolderSource
	{
		/// <summary>
		/// Returns the given folders as locations the caller can navigate to.
		/// </summary>
		IEnumerable<Location> GetFoldersAsLocations(IReadOnlyList<FolderIdentity> folderIds);

		FolderContents GetFolderContents(FolderIdentity folderId, FolderContentsRequest folderContentsRequest, ObjectVersionDataRequest objectVersionRequest, FolderDataRequest folderRequest);

		IEnumerable<FolderDataResponse> GetFolderData(IReadOnlyList<FolderIdentity> folderIds, FolderDataRequest request);
	}

	/// <summary>
	/// Serves the icons a repository's objects refer to by id.
	/// </summary>
	public interface IIconProvider
	{
		IEnumerable<RepositoryIcon> GetIcons(IReadOnlyList<string> iconIds);
	}

	/// <summary>
	/// A connector's repository session: object source and controller, folder source and icon provider.
	/// </summary>
	public interface IConnectorRepositorySession : IRepositorySession, IObjectController, IFolderSource, IIconProvider
	{
	}

	/// <summary>
	/// A connector's repository session that also serves users and groups.
	/// </summary>
	public interface IConnectorGroupCollectingRepositorySession : IConnectorRepositorySession, IUserDataSource
	{
	}

	/// <summary>
	/// A connector's crawler: crawls the whole repository from the first position and its changes from the latest.
	/// </summary>
	public interface IConnectorCrawler : IFullCrawler, IDeltaCrawler
	{
	}

	/// <summary>
	/// Forwarding half of the crawler wrapper: the members that the declared half leaves out.
	/// </summary>
	public abstract partial class ConnectorCrawlerWrapper
	{
		/// <summary>
		/// The method group binds the delegate to instance before Invoke is entered. The lambdas
		/// below read instance only when Invoke runs them.
		/// </summary>
		public void Dispose() => Invoke(instance.Dispose);

		public void MoveToFirstPosition() => Invoke(() => instance.MoveToFirstPosition());

		public void MoveToLatestPosition() => Invoke(() => instance.MoveToLatestPosition());
	}

	/// <summary>
	/// Forwarding half of the session wrapper: every session call goes through Invoke.
	/// </summary>
	public abstract partial class ConnectorRepositorySessionWrapper
	{
		/// <summary>
		/// A session instance that is not IDisposable is skipped, but the call still goes through
		/// Invoke.
		/// </summary>
		public void Dispose() => Invoke(() => (instance as IDisposable)?.Dispose());

		/// <summary>
		/// If the instance returns a lazily evaluated sequence, its items are produced when the
		/// caller enumerates it, after Invoke has returned.
		/// </summary>
		public IEnumerable<ObjectVersionDataResponse> GetObjectData(IReadOnlyList<ObjectVersionIdentity> itemIds, ObjectVersionDataRequest details) => Invoke(instance.GetObjectData, itemIds, details);

		public IEnumerable<VersionVisibilityCheckResponse> GetVersionVisibilityToUser(IReadOnlyList<ObjectVersionIdentity> versions) => Invoke(instance.GetVersionVisibilityToUser, versions);

		public IEnumerable<FileAccessCheckResponse> GetFileReadAccessForUser(IReadOnlyList<ObjectFileVersionIdentity> fileVersions) => Invoke(instance.GetFileReadAccessForUser, fileVersions);

		public FileContent DownloadFile(ObjectIdentity objectId, FileVersionIdentity fileId, ObjectVersionInfoRequest request) => Invoke(instance.DownloadFile, objectId, fileId, request);

		public void Ping() => Invoke(instance.Ping);

		public UserData GetCurrentUserData(UserDataRequest request) => Invoke(instance.GetCurrentUserData, request);

		public IEnumerable<Location> GetFoldersAsLocations(IReadOnlyList<FolderIdentity> folderIds) => Invoke(instance.GetFoldersAsLocations, folderIds);

		public FolderContents GetFolderContents(FolderIdentity folderId, FolderContentsRequest folderContentsRequest, ObjectVersionDataRequest objectVersionRequest, FolderDataRequest folderRequest) => Invoke(instance.GetFolderContents, folderId, folderContentsRequest, objectVersionRequest, folderRequest);

		public IEnumerable<FolderDataResponse> GetFolderData(IReadOnlyList<FolderIdentity> folderIds, FolderDataRequest request) => Invoke(instance.GetFolderData, folderIds, request);

		/// <summary>
		/// The cancellable flag is passed by position through Invoke. Keep the argument order
		/// identical to the instance's method.
		/// </summary>
		public ObjectOperationResult DeleteObjects(IReadOnlyList<ObjectVersionIdentity> objectIdentifiers, bool cancellable, ObjectVersionDataRequest request) => Invoke(instance.DeleteObjects, objectIdentifiers, cancellable, request);

		public ObjectOperationResult UndeleteObjects(IReadOnlyList<ObjectVersionIdentity> objectIdentifiers, bool cancellable, ObjectVersionDataRequest request) => Invoke(instance.UndeleteObjects, objectIdentifiers, cancellable, request);

		public ObjectOperationResult DestroyObjects(IReadOnlyList<ObjectVersionIdentity> objectIdentifiers, bool cancellable, ObjectVersionDataRequest request) => Invoke(instance.DestroyObjects, objectIdentifiers, cancellable, request);

		public ObjectOperationResult CheckOut(IReadOnlyList<ObjectVersionIdentity> objectIdentifiersToLock, bool cancellable, ObjectVersionDataRequest request) => Invoke(instance.CheckOut, objectIdentifiersToLock, cancellable, request);

		public ObjectOperationResult CheckIn(IReadOnlyList<ObjectVersionIdentity> objectIdentifiersToRelease, bool cancellable, ObjectVersionDataRequest request) => Invoke(instance.CheckIn, objectIdentifiersToRelease, cancellable, request);

		/// <summary>
		/// Here force comes before cancellable. Both are bool, so swapping them would still compile
		/// and silently exchange their meaning.
		/// </summary>
		public ObjectOperationResult UndoCheckout(IReadOnlyList<ObjectVersionIdentity> objectIdentifiersToDiscard, bool force, bool cancellable, ObjectVersionDataRequest request) => Invoke(instance.UndoCheckout, objectIdentifiersToDiscard, force, cancellable, request);

		public bool VerifyCheckedOut(IReadOnlyList<ObjectVersionIdentity> objectsToCheck) => Invoke(instance.VerifyCheckedOut, objectsToCheck);

		/// <summary>
		/// The stream is handed to the instance unchanged. The wrapper neither reads, rewinds nor
		/// disposes it.
		/// </summary>
		public ObjectVersionIdentity UploadFile(ObjectVersionIdentity objectId, FileVersionIdentity fileId, Stream content) => Invoke(instance.UploadFile, objectId, fileId, content);

		public ObjectVersionData RenameObject(ObjectVersionIdentity identity, string newName, ObjectVersionDataRequest request) => Invoke(instance.RenameObject, identity, newName, request);

		public ObjectVersionData RenameFile(ObjectVersionIdentity objectId, FileVersionIdentity fileId, string newName, string newExtension, ObjectVersionDataRequest request) => Invoke(instance.RenameFile, objectId, fileId, newName, newExtension, request);

		public IEnumerable<RepositoryIcon> GetIcons(IReadOnlyList<string> iconIds) => Invoke(instance.GetIcons, iconIds);
	}

	/// <summary>
	/// Forwarding half of the group-collecting session wrapper: the user and group calls.
	/// </summary>
	public abstract partial class ConnectorGroupCollectingRepositorySessionWrapper
	{
		/// <summary>
		/// The cast runs on every call and throws InvalidCastException if instance does not
		/// implement the group-collecting session.
		/// </summary>
		private IConnectorGroupCollectingRepositorySession GroupCollectingInstance => (IConnectorGroupCollectingRepositorySession)instance;

		/// <summary>
		/// The property is read while building the delegate, so a failed cast surfaces before
		/// Invoke runs.
		/// </summary>
		public IEnumerable<UserDataResponse> GetUserData(IReadOnlyList<UserIdentity> users, UserDataRequest request) => Invoke(GroupCollectingInstance.GetUserData, users, request);

		public IEnumerable<UserGroupDataResponse> GetUserGroupData(IReadOnlyList<UserGroupIdentity> groups, UserGroupDataRequest request) => Invoke(GroupCollectingInstance.GetUserGroupData, groups, request);

		public IEnumerable<UserGroupData> GetAllUserGroupData(UserGroupDataRequest request) => Invoke(GroupCollectingInstance.GetAllUserGroupData, request);
	}
}
