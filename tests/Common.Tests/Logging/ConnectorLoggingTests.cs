using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Logging;
using CyviRel.Logging.Wrappers;
using Mfiles.Connectors.Wrapping;
using Xunit;

namespace CyviRel.Tests.Common.Logging
{
    /// <summary>
    /// Each test gets its own log root under the temp folder and starts with application logging
    /// and connection "conn1" initialized.
    /// </summary>
    public class ConnectorLoggingTests : IDisposable
    {
        /// <summary>The connector's session as the host sees it; only the calls the tests make do anything.</summary>
        class Session : IConnectorGroupCollectingRepositorySession
        {
            /// <summary>
            /// When set, Ping throws this very instance, so a test can check that the wrappers
            /// rethrow it unchanged.
            /// </summary>
            public Exception PingFailure;
            public int Pings;

            public void Ping()
            {
                // Counted before the throw, so a failing ping still counts as one call.
                Pings++;
                if (PingFailure != null)
                    throw PingFailure;
            }

            /// <summary>
            /// The usage log is expected to render this result as "User data for ann".
            /// </summary>
            public UserData GetCurrentUserData(UserDataRequest request) => new UserData(new UserIdentity("ann"));

            public IEnumerable<UserDataResponse> GetUserData(IReadOnlyList<UserIdentity> users, UserDataRequest request) => new UserDataResponse[0];

            /// <summary>
            /// The tests never reach these; a call forwarded by mistake fails with
            /// NotSupportedException.
            /// </summary>
            public IEnumerable<UserGroupDataResponse> GetUserGroupData(IReadOnlyList<UserGroupIdentity> groups, UserGroupDataRequest request) => throw new NotSupportedException();
            public IEnumerable<UserGroupData> GetAllUserGroupData(UserGroupDataRequest request) => throw new NotSupportedException();
            public IEnumerable<ObjectVersionDataResponse> GetObjectData(IReadOnlyList<ObjectVersionIdentity> itemIds, ObjectVersionDataRequest details) => throw new NotSupportedException();
            public IEnumerable<VersionVisibilityCheckResponse> GetVersionVisibilityToUser(IReadOnlyList<ObjectVersionIdentity> versions) => throw new NotSupportedException();
            public IEnumerable<FileAccessCheckResponse> GetFileReadAccessForUser(IReadOnlyList<ObjectFileVersionIdentity> fileVersions) => throw new NotSupportedException();
            public FileContent DownloadFile(ObjectIdentity objectId, FileVersionIdentity fileId, ObjectVersionInfoRequest request) => throw new NotSupportedException();
            public ObjectOperationResult DeleteObjects(IReadOnlyList<ObjectVersionIdentity> objectIdentifiers, bool cancellable, ObjectVersionDataRequest request) => throw new NotSupportedException();
            public ObjectOperationResult UndeleteObjects(IReadOnlyList<ObjectVersionIdentity> objectIdentifiers, bool cancellable, ObjectVersionDataRequest request) => throw new NotSupportedException();
            public ObjectOperationResult DestroyObjects(IReadOnlyList<ObjectVersionIdentity> objectIdentifiers, bool cancellable, ObjectVersionDataRequest request) => throw new NotSupportedException();
            public ObjectOperationResult CheckOut(IReadOnlyList<ObjectVersionIdentity> objectIdentifiersToLock, bool cancellable, ObjectVersionDataRequest request) => throw new NotSupportedException();
            public ObjectOperationResult CheckIn(IReadOnlyList<ObjectVersionIdentity> objectIdentifiersToRelease, bool cancellable, ObjectVersionDataRequest request) => throw new NotSupportedException();
            public ObjectOperationResult UndoCheckout(IReadOnlyList<ObjectVersionIdentity> objectIdentifiersToDiscard, bool force, bool cancellable, ObjectVersionDataRequest request) => throw new NotSupportedException();
            public bool VerifyCheckedOut(IReadOnlyList<ObjectVersionIdentity> objectsToCheck) => throw new NotSupportedException();
            public ObjectVersionIdentity UploadFile(ObjectVersionIdentity objectId, FileVersionIdentity fileId, Stream content) => throw new NotSupportedException();
            public ObjectVersionData RenameObject(ObjectVersionIdentity identity, string newName, ObjectVersionDataRequest request) => throw new NotSupportedException();
            public ObjectVersionData RenameFile(ObjectVersionIdentity objectId, FileVersionIdentity fileId, string newName, string newExtension, ObjectVersionDataRequest request) => throw new NotSupportedException();
            public IEnumerable<Location> GetFoldersAsLocations(IReadOnlyList<FolderIdentity> folderIds) => throw new NotSupportedException();
            public FolderContents GetFolderContents(FolderIdentity folderId, FolderContentsRequest folderContentsRequest, ObjectVersionDataRequest objectVersionRequest, FolderDataRequest folderRequest) => throw new NotSupportedException();
            public IEnumerable<FolderDataResponse> GetFolderData(IReadOnlyList<FolderIdentity> folderIds, FolderDataRequest request) => throw new NotSupportedException();
            public IEnumerable<RepositoryIcon> GetIcons(IReadOnlyList<string> iconIds) => throw new NotSupportedException();
        }

        /// <summary>A session that tells on whose behalf it acts, as web-service sessions do.</summary>
        class AuthorizedSession : Session, IAuthorizationInfoSource
        {
            /// <summary>
            /// Settable so a test can give the session an app-only principal different from the
            /// session information passed to the tracked wrapper.
            /// </summary>
            public AuthorizationInformation AuthorizationInformation { get; set; }
        }

        /// <summary>A connector's crawler whose batches fail.</summary>
        class Crawler : Mfiles.Connectors.Wrapping.IConnectorCrawler
        {
            /// <summary>
            /// Public so a test can see that calls on the wrapper reached this crawler.
            /// </summary>
            public string Position = "start";
            public bool HasMoreObjects => true;
            public bool CanReturnRemovedObjects => false;
            public bool MoveToPosition(string position) { Position = position; return true; }
            public string GetCurrentPositionAsString() => Position;
            /// <summary>
            /// Always fails, so the wrapper's failure logging can be checked.
            /// </summary>
            public CrawlerResponse GetNextBatch(int preferredBatchSize) => throw new TimeoutException("repository did not answer");
            public void MoveToFirstPosition() => Position = "first";
            public void MoveToLatestPosition() => Position = "latest";
            public void Dispose() { }
        }

        /// <summary>The session information the framework hands to a connection.</summary>
        class SessionInformation : RepositorySessionInformation
        {
            /// <summary>
            /// A null user gives no authentication data, as for the default session used for
            /// indexing.
            /// </summary>
            public SessionInformation(AuthenticationReason reason, string user)
                : base(user == null ? null : new AuthenticationData("provider", new AuthenticationProperties(new Dictionary<string, string> { ["username"] = user })), reason, null, null)
            {
            }
        }

        /// <summary>
        /// xUnit makes a new instance per test, so each test writes to a fresh directory.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "connector-logs-" + Guid.NewGuid().ToString("N"));

        public ConnectorLoggingTests()
        {
            // Application logging is initialized before any connection logging.
            MfLogManager.InitializeLoggingForApplication(root);
            MfLogManager.InitializeLoggingForNewConnection(new ConnectionLoggingInfo("conn1"));
        }

        public void Dispose()
        {
            // The connection is uninitialized here even when a test has already done so, so a
            // second call must be tolerated.
            MfLogManager.UninitializeLoggingForConnection("conn1");
            // Clearing the configuration closes NLog's file targets so the directory can be
            // deleted.
            NLog.LogManager.Configuration = null;
            // Only IOException is ignored, so a file still held open never fails the test run.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        string Read(string file)
        {
            // Buffered entries must reach the files before they are read.
            NLog.LogManager.Flush();
            var path = Path.Combine(root, file);
            // A log never created reads as empty, so DoesNotContain still passes when nothing was
            // written.
            if (!File.Exists(path))
                return "";
            // NLog may still hold the file open for writing, so reading has to share write and
            // delete access.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void TrackedSessionWritesUserCallsToUsageLogAndIndexingCallsToIndexingLog()
        {
            var session = new Session();
            // The personal session carries user calls; the default session without a user carries
            // indexing calls. Both forward to the same inner session.
            var user = new TrackedGroupCollectingRepositorySession(session, "conn1", new SessionInformation(AuthenticationReason.Personal, "ann"));
            var indexer = new TrackedRepositorySession(session, "conn1", new SessionInformation(AuthenticationReason.Default, null));

            Assert.Equal("ann", user.GetCurrentUserData(null).Identity.Id);
            indexer.Ping();

            var usage = Read("conn1/conn1_Usage.log");
            // The request argument was null, hence "[NULL]".
            Assert.Contains("Starting execution Input parameters: request: [NULL]", usage);
            Assert.Contains("Finished execution. Duration:", usage);
            Assert.Contains("Return value: User data for ann", usage);
            Assert.Contains("[SessionInfo: Personal - provider - ann]", usage);
            Assert.DoesNotContain("Ping", usage);

            var indexing = Read("conn1/conn1_Indexing.log");
            Assert.Contains("Ping", indexing);
            Assert.DoesNotContain("GetCurrentUserData", indexing);
            // The tracked wrapper forwards each call exactly once.
            Assert.Equal(1, session.Pings);
        }

        [Fact]
        public void ExceptionLoggingSessionLogsTheFailureToTheErrorLogAndRethrowsIt()
        {
            // The message holds a CRLF; the error log is expected to show it as a single space.
            var session = new AuthorizedSession
            {
                PingFailure = new InvalidOperationException("no route\r\nto host"),
                AuthorizationInformation = AuthorizationInformation.CreateForAppOnlyPrincipal(AuthenticationReason.Online, "client-7")
            };
            var tracked = new TrackedRepositorySession(new ExceptionLoggingGroupCollectingRepositorySessionExtended(session), "conn1",
                new SessionInformation(AuthenticationReason.Personal, "ann"));

            var thrown = Assert.Throws<InvalidOperationException>(() => tracked.Ping());

            // The exception reaches the caller as the same instance, not wrapped.
            Assert.Same(session.PingFailure, thrown);
            var errors = Read("conn1/conn1_Errors.log");
            Assert.Contains("no route to host", errors);
            // The error entry names the inner session type and the method.
            Assert.Contains("Session.Ping", errors);
            // The failed call logged its start but no end.
            var usage = Read("conn1/conn1_Usage.log");
            Assert.Contains("Ping", usage);
            // The session info comes from the inner session's principal, not from the "Personal -
            // ann" session information.
            Assert.Contains("[SessionInfo: Online - client-7]", usage);
            Assert.DoesNotContain("Finished execution", usage);
        }

        [Fact]
        public void AConnectionNamedWithAnApostropheGetsItsUsageAndErrorLogs()
        {
            // The apostrophe is kept in both the folder and the file names.
            var info = new ConnectionLoggingInfo("Ann's site");
            MfLogManager.InitializeLoggingForNewConnection(info);
            // An error entry inside a scope goes to the connection's usage log as well as its
            // error log.
            using (new LoggingScope(info))
                MfLog.Error(new TimeoutException(), "upload failed");

            Assert.Contains("upload failed", Read("Ann's site/Ann's site_Usage.log"));
            Assert.Contains("upload failed", Read("Ann's site/Ann's site_Errors.log"));
        }

        [Fact]
        public void ExceptionLoggingCrawlerForwardsCallsAndLogsFailures()
        {
            var crawler = new Crawler();
            var wrapped = new ExceptionLoggingCrawlerExtended(crawler);

            wrapped.MoveToLatestPosition();
            Assert.Equal("latest", wrapped.GetCurrentPositionAsString());
            Assert.True(wrapped.MoveToPosition("p-7"));
            Assert.Equal("p-7", crawler.Position);
            // Without a scope the failure has no connection to log to.
            using (new LoggingScope(new ConnectionLoggingInfo("conn1")))
                Assert.Throws<TimeoutException>(() => wrapped.GetNextBatch(10));

            // The wrapped crawler does not implement IAuthorizationInfoSource; the wrapper is
            // expected to report null.
            Assert.Null(wrapped.AuthorizationInformation);
            Assert.Contains("repository did not answer", Read("conn1/conn1_Errors.log"));
        }

        [Fact]
        public void MetaEntriesGoOnlyToTheApplicationLogAndUninitializedConnectionsStopLogging()
        {
            using (new LoggingScope(new ConnectionLoggingInfo("conn1")))
            {
                // The second argument marks an application entry: it goes to application.log only,
                // even inside a connection scope.
                MfLog.Info("application started", true);
                MfLog.Warn("connection entry");
            }
            // A wrapper without tracking only forwards; the inner session returns an empty array.
            var forwarded = new ExceptionLoggingGroupCollectingRepositorySession(new Session()).GetUserData(new[] { new UserIdentity("ann") }, null);

            Assert.Empty(forwarded);
            var application = Read("application.log");
            Assert.Contains("application started", application);
            Assert.DoesNotContain("connection entry", application);
            Assert.Contains("connection entry", Read("conn1/conn1_Usage.log"));
            Assert.DoesNotContain("application started", Read("conn1/conn1_Usage.log"));

            // After this, a scope for the same name writes nothing.
            MfLogManager.UninitializeLoggingForConnection("conn1");
            using (new LoggingScope(new ConnectionLoggingInfo("conn1")))
                MfLog.Warn("after removal");
            Assert.DoesNotContain("after removal", Read("conn1/conn1_Usage.log"));
        }
    }
}
