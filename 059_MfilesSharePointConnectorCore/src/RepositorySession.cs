/*
 * Serves the host's repository requests for one connected client, running nearly every operation
 * inside its own short-lived operation context. Public methods pass a lambda to
 * CallInNewOperationContextScope. That method cancels any context still running and takes a lock
 * so only one operation runs at a time. It then attaches the client's context, creates a fresh
 * operation context from the client with the graph client and factory complex, runs the lambda,
 * and finally disposes, clears and detaches. GetIcons and AuthorizationInformation go straight to
 * the client without that scope. Delete and destroy share one helper that differs only in a flag.
 */
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.Logging;
using Mfiles.Connectors.Wrapping;
using Mfiles.SharePoint.Connector.Core.Adaptors.Other;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Caching;

namespace Mfiles.SharePoint.Connector.Core
{
    public sealed class RepositorySession
        : MarshalByRefObject, IConnectorGroupCollectingRepositorySession
    {
        private RepositoryConnectorConfiguration<Configuration> _configurationAndDeclaration;

        private IFactoryComplex _factoryComplex;

        /// <summary>
        /// Holds the operation context of the call currently inside the lock, or null when none is
        /// running. It is written under the lock but read without it, so a newer call can cancel
        /// it.
        /// </summary>
        private IOperationContext _context;

        /// <summary>
        /// Read straight from the client, with no lock and no attached client context.
        /// </summary>
        public AuthorizationInformation AuthorizationInformation
            => Client.AuthorizationInformation;

        public IClientAdaptor Client { get; private set; }

        IGraphClientAdaptor GraphClient { get; }

        public RepositorySession(IClientAdaptor client, RepositoryConnectorConfiguration<Configuration> config, IGraphClientAdaptor graphClient, IFactoryComplex factoryComplex)
        {
            this.Client = client;
            this._configurationAndDeclaration = config;
            this.GraphClient = graphClient;
            this._factoryComplex = factoryComplex;
        }

        /// <summary>
        /// Lock object that serializes every scoped call on this session, so at most one operation
        /// context is active at a time.
        /// </summary>
        private object sync = new object();        

        public ObjectOperationResult CheckIn(IReadOnlyList<ObjectVersionIdentity> itemIdsToCheckIn, bool stopOnError, ObjectVersionDataRequest request)
            => this.CallInNewOperationContextScope(context => context.CheckObjectsIn(itemIdsToCheckIn,stopOnError));

        public ObjectOperationResult CheckOut(IReadOnlyList<ObjectVersionIdentity> itemIdsToCheckOut, bool stopOnError, ObjectVersionDataRequest request)
            => CallInNewOperationContextScope(context => context.CheckOutObjects(itemIdsToCheckOut, stopOnError));

        public ObjectOperationResult DeleteObjects(IReadOnlyList<ObjectVersionIdentity> itemIds, bool stopOnError, ObjectVersionDataRequest request)
            => Delete(itemIds, false, stopOnError, request);

        /// <summary>
        /// Same path as DeleteObjects, with destroyPermanently set to true.
        /// </summary>
        public ObjectOperationResult DestroyObjects(IReadOnlyList<ObjectVersionIdentity> itemIds, bool stopOnError, ObjectVersionDataRequest request)
            => Delete(itemIds, true, stopOnError, request);

        public IEnumerable<FileAccessCheckResponse> GetFileReadAccessForUser(IReadOnlyList<ObjectFileVersionIdentity> fileVersions)
            => this.CallInNewOperationContextScope(context => context.GetFileReadAccessForUser(fileVersions));

        public FileContent DownloadFile(ObjectIdentity objectId, FileVersionIdentity fileId, ObjectVersionInfoRequest request)
            => this.CallInNewOperationContextScope(context => context.GetFileContent(fileId));

        public UserData GetCurrentUserData(UserDataRequest request)
            => this.CallInNewOperationContextScope(context => context.GetCurrentUserData(request));

        public FolderContents GetFolderContents(FolderIdentity folderId, FolderContentsRequest folderContentsRequest, ObjectVersionDataRequest objectRequest, FolderDataRequest folderRequest)
            => this.CallInNewOperationContextScope(context =>
            {
                // The check runs inside the scope, so an empty id such as "" still takes the lock
                // and attaches and detaches the client context before the ArgumentException
                // reaches the caller.
                if (String.IsNullOrEmpty(folderId.Id))
                {
                    throw new ArgumentException("The specified folder ID is null or empty.");
                }
                return context.GetFolderContents(folderId, objectRequest, folderRequest);
            });

        public IEnumerable<FolderDataResponse> GetFolderData(IReadOnlyList<FolderIdentity> folderIds, FolderDataRequest request)
            => this.CallInNewOperationContextScope(context => context.CollectFolderData(folderIds, request));

        public IEnumerable<Location> GetFoldersAsLocations(IReadOnlyList<FolderIdentity> folderIDs)
            => this.CallInNewOperationContextScope(context => context.GetFoldersAsLocations(folderIDs));

        /// <summary>
        /// Creates an operation context directly: no running call is cancelled, no lock is taken,
        /// no client context is attached, and the context is not disposed here.
        /// </summary>
        public IEnumerable<RepositoryIcon> GetIcons(IReadOnlyList<string> iconIds)
            => this.Client.GetNewOperationContext(GraphClient, _factoryComplex).CollectIcons(iconIds);

        public IEnumerable<ObjectVersionDataResponse> GetObjectData(IReadOnlyList<ObjectVersionIdentity> itemIds, ObjectVersionDataRequest request)
            => this.CallInNewOperationContextScope(context => context.GetObjectData(itemIds, request));

        public IEnumerable<VersionVisibilityCheckResponse> GetVersionVisibilityToUser(IReadOnlyList<ObjectVersionIdentity> versions)
            => this.CallInNewOperationContextScope(context => context.GetVisibilityOfVersions(versions));

        /// <summary>
        /// Pings by asking for the current user's data and discarding it, so any exception from
        /// that call is what signals a failed ping.
        /// </summary>
        public void Ping()
            => this.GetCurrentUserData(new CyviRel.Extensibility.Hosting.ExternalRepositories.HostUserDataRequest());

        public ObjectVersionData RenameFile(ObjectVersionIdentity objectId, FileVersionIdentity fileId, string newName, string newExtension, ObjectVersionDataRequest request)
            => this.CallInNewOperationContextScope(context => context.RenameItem(objectId, newName, newExtension ));

        /// <summary>
        /// Reuses RenameFile with a null file id and a null extension; only the identity, the name
        /// and the extension reach the context's RenameItem.
        /// </summary>
        public ObjectVersionData RenameObject(ObjectVersionIdentity identity, string newName, ObjectVersionDataRequest request)
            => this.RenameFile(identity, null, newName, null, request);

        public ObjectOperationResult UndeleteObjects(IReadOnlyList<ObjectVersionIdentity> itemIds, bool stopOnError, ObjectVersionDataRequest request)
            => this.CallInNewOperationContextScope(context => context.UndeleteObjects(itemIds, stopOnError, request));

        public ObjectOperationResult UndoCheckout(IReadOnlyList<ObjectVersionIdentity> itemIdsToUndoCheckOutFor, bool force, bool stopOnError, ObjectVersionDataRequest request)
            => this.CallInNewOperationContextScope(context => context.UndoObjectCheckOuts(itemIdsToUndoCheckOutFor, stopOnError));

        public ObjectVersionIdentity UploadFile(ObjectVersionIdentity objectId, FileVersionIdentity fileId, Stream content)
            => this.CallInNewOperationContextScope(context =>
            {
                // Wraps the caller's stream for the context's upload; the stream is not disposed
                // in this method.
                IStreamWrapper wrappedStream = new StreamWrapper(content);
                return context.UploadContent(objectId, wrappedStream);
            });

        public bool VerifyCheckedOut(IReadOnlyList<ObjectVersionIdentity> objectsToCheck)
            => this.CallInNewOperationContextScope(context => context.VerifyObjectCheckOuts(objectsToCheck));

        public IEnumerable<UserGroupData> GetAllUserGroupData(UserGroupDataRequest request)
            => this.CallInNewOperationContextScope(context => context.GetAllUserGroupData(request));

        public IEnumerable<UserDataResponse> GetUserData(IReadOnlyList<UserIdentity> users, UserDataRequest request)
            => this.CallInNewOperationContextScope(context => context.GetUserData(users, request));

        public IEnumerable<UserGroupDataResponse> GetUserGroupData(IReadOnlyList<UserGroupIdentity> groups, UserGroupDataRequest request)
            => this.CallInNewOperationContextScope(context => context.GetUserGroupData(groups, request));

        ObjectOperationResult Delete(IReadOnlyList<ObjectIdentity> itemIds, bool destroyPermanently, bool stopOnError, ObjectVersionDataRequest request)
            => this.CallInNewOperationContextScope(context => context.DeleteObjects(itemIds, destroyPermanently, stopOnError, request));

        /// <summary>
        /// Uses integer division, so 5,767,168 bytes becomes 5. Passing false to GetTotalMemory
        /// reads the figure without forcing a collection.
        /// </summary>
        private static long GetCurrentMemoryUsageInMegabytes()
        => (GC.GetTotalMemory(false) / 1024 / 1024);

        private T CallInNewOperationContextScope<T>(Func<IOperationContext, T> handler)
        {
            // Taking the reference before the lock lets a new call cancel an operation that still
            // holds the lock. The new call then waits on the lock until that operation has
            // unwound.
            IOperationContext running = this._context;
            if (running != null)
            {
                running.Cancel();
            }
            lock (sync)
            {
                try
                {
                        MfLog.Debug($"Memory usage at {GetCurrentMemoryUsageInMegabytes()}.");
                    
                    // Attached before the context is created; the finally block detaches it even
                    // when creating the context or running the handler throws.
                    this.Client.AttachClientContext();
                    // The assignment publishes the context so a concurrent caller can cancel it,
                    // and the using block disposes it once the handler returns or throws.
                    using (IOperationContext context = this._context = this.Client.GetNewOperationContext(GraphClient, _factoryComplex))
                    {
                        return handler.Invoke(this._context);
                    }
                }
                finally
                {
                    // Cleared only after disposal, so a later call finds null and does not cancel
                    // a context that has already finished.
                    this._context = null;
                    this.Client.DetachClientContext();
                }
            }
        }
    }
}
