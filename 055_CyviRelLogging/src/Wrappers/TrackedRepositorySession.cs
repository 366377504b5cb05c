/*
 * Wraps a connector repository session so that each repository operation, including disposal, runs
 * inside a LoggingScope and is tracked by a MetricTracker that is started before the call and
 * stopped after it. Every public method follows the same pattern. It builds connection logging
 * info, opens the scope, starts the tracker with the named arguments, forwards the call to the
 * wrapped instance cast to the interface that declares the operation, stops the tracker with the
 * result, and returns that result unchanged. The only shared state is the wrapped instance, the
 * connection name and the session information. All three are set once in the constructor and read
 * again by CreateThreadLoggingInformation on each call. The logging identity comes from the
 * wrapped instance when it exposes authorization information, and otherwise from the session
 * information.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mfiles.Connectors.Wrapping;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Logging.Wrappers
{
    /// <summary>
    /// Implements IConnectorRepositorySession by delegation, so it can stand in wherever the
    /// wrapped session is expected. Deriving from MarshalByRefObject means callers in another
    /// application domain reach this wrapper through a proxy rather than a serialized copy.
    /// </summary>
    public class TrackedRepositorySession : MarshalByRefObject, IConnectorRepositorySession
    {
        /// <summary>
        /// The wrapped session that receives each forwarded call. Each method casts it with 'as' to
        /// the interface that declares that operation, so it must implement that interface too;
        /// otherwise the cast yields null and the call throws NullReferenceException. It is
        /// protected so that derived wrappers can reach it.
        /// </summary>
        protected readonly IConnectorRepositorySession instance;
        /// <summary>
        /// Label passed into each ConnectionLoggingInfo built by CreateThreadLoggingInformation,
        /// whichever source the identity comes from.
        /// </summary>
        protected readonly string ConnectionName;
        /// <summary>
        /// Fallback identity for logging, used only when the wrapped instance supplies no
        /// authorization-based logging info.
        /// </summary>
        private readonly RepositorySessionInformation SessionInformation;

        /// <summary>
        /// Stores the arguments without checks. A null instance turns the inner Dispose call into a
        /// no-op, but makes every other wrapped operation throw NullReferenceException after its
        /// tracker has started.
        /// </summary>
        public TrackedRepositorySession(IConnectorRepositorySession instance, string connectionName, RepositorySessionInformation sessionInformation)
        {
            this.instance = instance;
            ConnectionName = connectionName;
            SessionInformation = sessionInformation;
        }

        /// <summary>
        /// Disposal is logged and tracked like any other operation. The inner session is disposed
        /// only if it implements IDisposable, and the tracker is started with no inputs and stopped
        /// with no result.
        /// </summary>
        public void Dispose()
        {
            // A new logging context is built per call rather than cached, so a change on the
            // wrapped instance between calls shows up in the log. The using block disposes the
            // scope even when the wrapped call throws, but in that case StopTracking is skipped.
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking();

                //API call
                (instance as IDisposable)?.Dispose();

                // outputs
                tracker.StopTracking();
            }
        }

        /// <summary>
        /// Forwards to the IObjectSource side of the wrapped session. The tracker records itemIds
        /// and details by name before the call, and the same returned sequence reference goes both
        /// to StopTracking and to the caller.
        /// </summary>
        public IEnumerable<ObjectVersionDataResponse> GetObjectData(IReadOnlyList<ObjectVersionIdentity> itemIds, ObjectVersionDataRequest details)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("itemIds", itemIds),
                    new InputInfo("details", details)
                );

                //API call
                var returnValue = (instance as IObjectSource).GetObjectData(itemIds, details);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Visibility checks for a batch of versions, forwarded to IObjectSource; the versions list
        /// is logged as the single input.
        /// </summary>
        public IEnumerable<VersionVisibilityCheckResponse> GetVersionVisibilityToUser(IReadOnlyList<ObjectVersionIdentity> versions)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(new InputInfo("versions", versions));

                //API call
                var returnValue = (instance as IObjectSource).GetVersionVisibilityToUser(versions);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Same wrapping for file read-access checks. An empty fileVersions list is passed through
        /// unchanged, because the wrapper adds no validation.
        /// </summary>
        public IEnumerable<FileAccessCheckResponse> GetFileReadAccessForUser(IReadOnlyList<ObjectFileVersionIdentity> fileVersions)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(new InputInfo("fileVersions", fileVersions));

                //API call
                var returnValue = (instance as IObjectSource).GetFileReadAccessForUser(fileVersions);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Downloads through IObjectSource. The three identifying arguments are logged before the
        /// call, and the FileContent result is passed to StopTracking before the caller receives
        /// it.
        /// </summary>
        public FileContent DownloadFile(ObjectIdentity objectId, FileVersionIdentity fileId, ObjectVersionInfoRequest request)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("objectId", objectId),
                    new InputInfo("fileId", fileId),
                    new InputInfo("request", request)
                );

                //API call
                var returnValue = (instance as IObjectSource).DownloadFile(objectId, fileId, request);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Liveness check through IRepositorySession. Like Dispose, it has neither inputs nor a
        /// result to record, so only the call itself is tracked.
        /// </summary>
        public void Ping()
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking();

                //API call
                (instance as IRepositorySession).Ping();

                // outputs
                tracker.StopTracking();
            }
        }

        /// <summary>
        /// Returns the wrapped session's user data for the request. CreateThreadLoggingInformation
        /// runs first, so the logging identity is resolved before this call reaches the session.
        /// </summary>
        public UserData GetCurrentUserData(UserDataRequest request)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(new InputInfo("request", request));

                //API call
                var returnValue = (instance as IRepositorySession).GetCurrentUserData(request);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Resolves folders to locations through IFolderSource; the folderIds list is the only
        /// recorded input.
        /// </summary>
        public IEnumerable<Location> GetFoldersAsLocations(IReadOnlyList<FolderIdentity> folderIds)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(new InputInfo("folderIds", folderIds));

                //API call
                var returnValue = (instance as IFolderSource).GetFoldersAsLocations(folderIds);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Each of the four request arguments is recorded under its parameter name, in the same
        /// order in which they are passed to IFolderSource.GetFolderContents.
        /// </summary>
        public FolderContents GetFolderContents(FolderIdentity folderId, FolderContentsRequest folderContentsRequest, ObjectVersionDataRequest objectVersionRequest, FolderDataRequest folderRequest)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("folderId", folderId),
                    new InputInfo("folderContentsRequest", folderContentsRequest),
                    new InputInfo("objectVersionRequest", objectVersionRequest),
                    new InputInfo("folderRequest", folderRequest)
                );

                //API call
                var returnValue = (instance as IFolderSource).GetFolderContents(folderId, folderContentsRequest, objectVersionRequest, folderRequest);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Batch folder data lookup through IFolderSource, recording folderIds and request.
        /// </summary>
        public IEnumerable<FolderDataResponse> GetFolderData(IReadOnlyList<FolderIdentity> folderIds, FolderDataRequest request)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("folderIds", folderIds),
                    new InputInfo("request", request)
                );

                //API call
                var returnValue = (instance as IFolderSource).GetFolderData(folderIds, request);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Deletion and the methods after it forward to IObjectController. The cancellable flag is
        /// recorded as an input and passed through untouched, so its meaning rests with the wrapped
        /// controller.
        /// </summary>
        public ObjectOperationResult DeleteObjects(IReadOnlyList<ObjectVersionIdentity> objectIdentifiers, bool cancellable, ObjectVersionDataRequest request)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("objectIdentifiers", objectIdentifiers),
                    new InputInfo("cancellable", cancellable),
                    new InputInfo("request", request)
                );

                //API call
                var returnValue = (instance as IObjectController).DeleteObjects(objectIdentifiers, cancellable, request);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }
        /// <summary>
        /// Mirror of DeleteObjects with identical logging, calling UndeleteObjects on the
        /// controller.
        /// </summary>
        public ObjectOperationResult UndeleteObjects(IReadOnlyList<ObjectVersionIdentity> objectIdentifiers, bool cancellable, ObjectVersionDataRequest request)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("objectIdentifiers", objectIdentifiers),
                    new InputInfo("cancellable", cancellable),
                    new InputInfo("request", request)
                );

                //API call
                var returnValue = (instance as IObjectController).UndeleteObjects(objectIdentifiers, cancellable, request);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Same pattern for DestroyObjects. No extra checks are added here, so any difference from
        /// DeleteObjects lies wholly in the wrapped controller.
        /// </summary>
        public ObjectOperationResult DestroyObjects(IReadOnlyList<ObjectVersionIdentity> objectIdentifiers, bool cancellable, ObjectVersionDataRequest request)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("objectIdentifiers", objectIdentifiers),
                    new InputInfo("cancellable", cancellable),
                    new InputInfo("request", request)
                );

                //API call
                var returnValue = (instance as IObjectController).DestroyObjects(objectIdentifiers, cancellable, request);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Forwards the list that the tracked inputs record under the name objectIdentifiersToLock.
        /// </summary>
        public ObjectOperationResult CheckOut(IReadOnlyList<ObjectVersionIdentity> objectIdentifiersToLock, bool cancellable, ObjectVersionDataRequest request)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("objectIdentifiersToLock", objectIdentifiersToLock),
                    new InputInfo("cancellable", cancellable),
                    new InputInfo("request", request)
                );

                //API call
                var returnValue = (instance as IObjectController).CheckOut(objectIdentifiersToLock, cancellable, request);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Check-in records its list as objectIdentifiersToRelease. The wrapper keeps no record of
        /// earlier CheckOut calls, so pairing the two is up to the caller.
        /// </summary>
        public ObjectOperationResult CheckIn(IReadOnlyList<ObjectVersionIdentity> objectIdentifiersToRelease, bool cancellable, ObjectVersionDataRequest request)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("objectIdentifiersToRelease", objectIdentifiersToRelease),
                    new InputInfo("cancellable", cancellable),
                    new InputInfo("request", request)
                );

                //API call
                var returnValue = (instance as IObjectController).CheckIn(objectIdentifiersToRelease, cancellable, request);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Adds a force flag ahead of cancellable, and both are recorded and forwarded in that
        /// order. Both are bool, so swapped arguments at a call site would still compile.
        /// </summary>
        public ObjectOperationResult UndoCheckout(IReadOnlyList<ObjectVersionIdentity> objectIdentifiersToDiscard, bool force, bool cancellable, ObjectVersionDataRequest request)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("objectIdentifiersToDiscard", objectIdentifiersToDiscard),
                    new InputInfo("force", force),
                    new InputInfo("cancellable", cancellable),
                    new InputInfo("request", request)
                );

                //API call
                var returnValue = (instance as IObjectController).UndoCheckout(objectIdentifiersToDiscard, force, cancellable, request);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Returns the controller's bool answer unchanged, after passing it to StopTracking.
        /// </summary>
        public bool VerifyCheckedOut(IReadOnlyList<ObjectVersionIdentity> objectsToCheck)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(new InputInfo("objectsToCheck", objectsToCheck));

                //API call
                var returnValue = (instance as IObjectController).VerifyCheckedOut(objectsToCheck);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// The content stream is handed to the tracker as an input before the upload, then to the
        /// controller. This method itself neither rewinds nor disposes the stream.
        /// </summary>
        public ObjectVersionIdentity UploadFile(ObjectVersionIdentity objectId, FileVersionIdentity fileId, Stream content)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("objectId", objectId),
                    new InputInfo("fileId", fileId),
                    new InputInfo("content", content)
                );

                //API call
                var returnValue = (instance as IObjectController).UploadFile(objectId, fileId, content);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Renames an object and returns the version data produced by the controller; newName is
        /// recorded as given.
        /// </summary>
        public ObjectVersionData RenameObject(ObjectVersionIdentity identity, string newName, ObjectVersionDataRequest request)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("identity", identity),
                    new InputInfo("newName", newName),
                    new InputInfo("request", request)
                );

                //API call
                var returnValue = (instance as IObjectController).RenameObject(identity, newName, request);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Like RenameObject, but for a file of an object. The name and the extension are passed
        /// separately to the controller and recorded as two inputs.
        /// </summary>
        public ObjectVersionData RenameFile(ObjectVersionIdentity objectId, FileVersionIdentity fileId, string newName, string newExtension,
            ObjectVersionDataRequest request)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("objectId", objectId),
                    new InputInfo("fileId", fileId),
                    new InputInfo("newName", newName),
                    new InputInfo("newExtension", newExtension),
                    new InputInfo("request", request)
                );

                //API call
                var returnValue = (instance as IObjectController).RenameFile(objectId, fileId, newName, newExtension, request);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Icon lookup forwards to IIconProvider; this is the only operation here that casts to
        /// that interface.
        /// </summary>
        public IEnumerable<RepositoryIcon> GetIcons(IReadOnlyList<string> iconIds)
        {
            using (new LoggingScope(CreateThreadLoggingInformation()))
            {
                // inputs
                var tracker = new MetricTracker().StartTracking(
                    new InputInfo("iconIds", iconIds)
                );

                //API call
                var returnValue = (instance as IIconProvider).GetIcons(iconIds);

                // outputs
                tracker.StopTracking(returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// Builds the logging identity for one call. It is recomputed each time, so
        /// AuthorizationInformation is read from the wrapped instance at call time, not at
        /// construction.
        /// </summary>
        protected ConnectionLoggingInfo CreateThreadLoggingInformation()
        {
            // Stays null unless the wrapped instance implements IAuthorizationInfoSource; a null
            // value selects the fallback below.
            ConnectionLoggingInfo? kerberosInfo = null;

            // is this a web service? it might have set the "on-behalf-of" user information somewhere, so we'll better use that for logging
            if (instance is IAuthorizationInfoSource)
                kerberosInfo = (instance as IAuthorizationInfoSource).AuthorizationInformation.ToConnectionLoggingInfo(ConnectionName);

            // Example: a plain session without IAuthorizationInfoSource leaves kerberosInfo null,
            // so FromSessionInfo(ConnectionName, SessionInformation) is returned. When an
            // authorization-aware instance's conversion yields a value, that value is used and the
            // session information is ignored for that call.
            return kerberosInfo ??
                   ConnectionLoggingInfo.FromSessionInfo(ConnectionName, SessionInformation);
        }
    }
}
