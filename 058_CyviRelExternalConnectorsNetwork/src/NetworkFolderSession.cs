/*
 * Exposes a network share as a repository session. Most public operations do their file-system
 * work inside UserIdentityScope, which impersonates the session user's token so that Windows
 * applies that user's own access rights, and which turns file-system exceptions into connector
 * exceptions. Identity strings become FolderItem instances through GetFolderItem.
 * GetObjectVersionData then assembles object data part by part, as each request part asks. A
 * check-out is the file's read-only attribute, optionally backed by a backup copy that is created
 * on upload and removed or restored later. Users and groups are resolved through a lazily built
 * PrincipalContext, which Ping discards after each run.
 */
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Properties;
using CyviRel.Win32Api;
using CyviRel.Win32Api.IO;
using CyviRel.Win32Api.Security.AccessControl;
using Mfiles.Connectors.Wrapping;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Principal;
using System.Threading;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	public class NetworkFolderSession
		: MarshalByRefObject
		, IRepositorySession
		, IObjectSource
		, IFolderSource
		, IObjectController
		, IIconProvider
		, IUserDataSource
		, IDisposable
	{
		/// <summary>
		/// Selects how LockingOperation treats a failing item. Throw stops the batch at the first
		/// error of any kind. IgnoreUnavailable records not-found and access errors as per-item
		/// responses and stops only on other errors. IgnoreAll records every failure as a per-item
		/// response and moves on to the next item.
		/// </summary>
		private enum ErrorHandling
		{
			Throw,
			IgnoreUnavailable,
			IgnoreAll
		}

		/// <summary>
		/// Holds both the declaration and the custom configuration; the Declaration and
		/// CustomConfiguration properties below only read through it.
		/// </summary>
		internal RepositoryConnectorConfiguration<ConfigurationRoot> ConfigurationAndDeclaration { get; }

		internal RepositoryConnectorDeclaration Declaration
		{
			get
			{
				return this.ConfigurationAndDeclaration.Declaration;
			}
		}

		internal ConfigurationRoot CustomConfiguration
		{
			get
			{
				return this.ConfigurationAndDeclaration.CustomConfiguration;
			}
		}

		/// <summary>
		/// Holds the token that UserIdentityScope impersonates by raw handle, so it must stay
		/// undisposed while any scope runs; Dispose releases it.
		/// </summary>
		private Credentials UserCredentials { get; set; }

		private FileOperator FileOperator { get; set; }

		public FileNameEncoder FileNameEncoder { get; private set; }

		public FilePathValidator FilePathValidator { get; set; }

		/// <summary>
		/// Directory handed to FileStreamForReading.Open by DownloadFile.
		/// </summary>
		private string PathForTemporaryFiles { get; set; }

		private IApplicationContext ApplicationContext { get; }

		/// <summary>
		/// Created on first access of PrincipalContext. Ping disposes it and sets it to null, so
		/// the next directory lookup builds a fresh context.
		/// </summary>
		private PrincipalContext principalContext;

		public PrincipalContext PrincipalContext
		{
			get
			{
				if (this.principalContext == null)
				{
					// ActionWithRetry repeats GetPrincipalContext when it fails and reports the
					// attempts under the given label.
					this.principalContext = ActionWithRetry.WithRetry(this.ConnectorDiagnostics, () => this.GetPrincipalContext(), "GetPrincipalContext()");
				}
				return this.principalContext;
			}
		}

		/// <summary>
		/// Most batch loops check it before each item. In the delete, undelete and destroy loops
		/// the check runs only for cancellable calls, and the resulting exception is stored in the
		/// result rather than propagated.
		/// </summary>
		public CancellationToken StopToken { get; set; }

		private ConnectorDiagnostics ConnectorDiagnostics { get; }

		public LocationSettings LocationSettings { get; }

		/// <summary>
		/// Keyed by SID string and filled by GetSubjectBySid; an entry is reused only while its
		/// CachedSubject reports IsValid, and is otherwise overwritten.
		/// </summary>
		private Dictionary<string, CachedSubject> subjectCacheBySid = new Dictionary<string, CachedSubject>();

		/// <summary>
		/// Collaborators are built in dependency order: the validator and the encoder first,
		/// because FileOperator takes both. Ping runs last, so a session whose locations are
		/// missing, or whose account cannot be used, fails during construction with the exception
		/// Ping raises.
		/// </summary>
		public NetworkFolderSession(
			IApplicationContext applicationContext,
			RepositoryConnectorConfiguration<ConfigurationRoot> config,
			Credentials userCredentials,
			string pathForTemporaryFiles,
			ConnectorDiagnostics diagnostics,
			LocationSettings locationSettings,
			CancellationToken stopToken)
		{
			this.ConfigurationAndDeclaration = config;
			this.UserCredentials = userCredentials;
			this.PathForTemporaryFiles = pathForTemporaryFiles;
			this.ApplicationContext = applicationContext;

			this.FilePathValidator = new FilePathValidator(this.Declaration, this.CustomConfiguration, FilePathValidator.FilteringOptions.FilterBasedOnDeclaration, diagnostics, locationSettings);

			this.FileNameEncoder = new FileNameEncoder(this.CustomConfiguration.EncodeFileNames);
			this.FileOperator = new FileOperator(this.ConfigurationAndDeclaration, locationSettings, this.FileNameEncoder, this.FilePathValidator);
			this.ConnectorDiagnostics = diagnostics;
			this.StopToken = stopToken;
			this.LocationSettings = locationSettings;
			// Ping reads LocationSettings, ConnectorDiagnostics and the configuration, so it has
			// to follow every assignment above.
			this.Ping();
		}

		/// <summary>
		/// Every identity string is resolved here against the configuration, the location settings
		/// and the path validator. Callers call it again after a change so that they read fresh
		/// state.
		/// </summary>
		private FolderItem GetFolderItem(
			string providedId)
		{
			return FolderItem.GetFolderItem(this.ConfigurationAndDeclaration, this.LocationSettings, this.FilePathValidator, providedId);
		}

		public IEnumerable<Location> GetFoldersAsLocations(
			IReadOnlyList<FolderIdentity> folderIDs)
		{
			// The whole list runs in one impersonation scope and is built eagerly, so a failure on
			// any identity aborts the call and no partial list is returned.
			return this.UserIdentityScope<IList<Location>>(() =>
			{
				var result = new List<Location>();

				foreach (var identity in folderIDs)
				{
					this.StopToken.ThrowIfCancellationRequested();
					result.Add(this.GetFolderAsLocation(identity));
				}

				return result;
			});
		}

		/// <summary>
		/// A root identity has no FolderItem behind it, so it gets a synthetic path holding one
		/// fixed folder identity and the top-level icon id. Any other identity takes its path and
		/// icon from its FolderItem. The second Location argument is always empty here.
		/// </summary>
		private Location GetFolderAsLocation(FolderIdentity folderID)
		{
			RepositoryPath path;
			string iconId;
			if (FolderItemUtilities.DoesIdentityRepresentRoot(folderID.Id))
			{
				var items = new List<FolderIdentity>();
				items.Add(new FolderIdentity("D:"));
				path = RepositoryPath.ToFolder(string.Empty, items);
				iconId = "network-folder";
			}
			else
			{
				var folder = this.GetFolderItem(folderID.Id);
				path = folder.GetPath();
				iconId = folder.GetIconId();
			}
			return new Location(path, string.Empty, iconId);
		}

		public FileContent DownloadFile(
			ObjectIdentity objectId,
			FileVersionIdentity fileId,
			ObjectVersionInfoRequest request)
		{
			return this.UserIdentityScope(() =>
			{
				FileStreamForReading result = null;
				try
				{
					FolderItem folderItem = this.GetFolderItem(fileId.Id);
					// The file is opened before its info is read, so a missing or denied file
					// fails before any version check.
					result = FileStreamForReading.Open(folderItem, this.PathForTemporaryFiles);

					ObjectVersionInfo objectInfo = this.GetObjectInfo(folderItem, request);
					ObjectFileInfo objectFile = objectInfo.Files.GetFile(fileId, FileVersionIdentity.Comparison.Name);
					// A latest-version request accepts whatever is on disk, and only a request for
					// a specific version is compared. Example: if the request names identity X and
					// the file's current identity is Y, VersionMismatchException is thrown and the
					// finally block disposes the opened stream.
					if (!fileId.IsLatest && !fileId.Equals(objectFile.Identity))
					{
						throw new VersionMismatchException();
					}

					// The stream now belongs to fileContent, so result is set to null to keep
					// finally from disposing it; the wrapper is disposed when the content stream is
					// closed.
					FileStreamForReading fsForDispose = result;
					var fileContent = new FileContent(objectInfo, objectFile.Identity, new ContentStream(result.FileStream, fsForDispose.Dispose));
					result = null;
					return fileContent;
				}
				finally
				{
					if (result != null)
						result.Dispose();
				}
			});
		}

		public FolderContents GetFolderContents(
			FolderIdentity providedIdentity,
			FolderContentsRequest folderContentsRequest,
			ObjectVersionDataRequest objectDataRequest,
			FolderDataRequest folderDataRequest)
		{
			return this.UserIdentityScope(() =>
			{
				FolderContents folderContents;
				// In multiple-location mode the root lists one folder per configured location. In
				// single mode, or below the root, the directory itself is enumerated.
				if (this.LocationSettings.LocationMode == LocationMode.Multiple && FolderItemUtilities.DoesIdentityRepresentRoot(providedIdentity.Id))
				{
					var commonLocationData = new Dictionary<FolderIdentity, Location>();
					// The root's own Location is stored under the requested identity and passed to
					// TryAddFolder, so child data can reuse it.
					if (objectDataRequest.Location.Usage != RequestPartUsage.None)
					{
						commonLocationData.Add(providedIdentity, this.GetFolderAsLocation(providedIdentity));
					}
					folderContents = new FolderContents();
					foreach (var locationInfo in LocationSettings.Locations)
					{
						try
						{
							// A location folder's identity is the root folder id followed by the
							// location's identity string.
							var item = this.GetFolderItem(FolderItem.RootFolderId + locationInfo.Identity);
							folderContents.TryAddFolder(item.AsDirectory(), folderDataRequest, this, commonLocationData);
						}
						catch (UnauthorizedAccessException)
						{
							// Just skip the locations that cannot be accessed.
							continue;
						}
						catch (Exception)
						{
							// Any failure other than access denial is logged with the location
							// path marked as sensitive, flushed, and rethrown, and this ends the
							// whole listing.
							ConnectorDiagnostics.ReportTextWithSensitivity($"The location could not be accessed: {locationInfo.Identity}", locationInfo.Path);
							ConnectorDiagnostics.Flush();
							throw;
						}
					}
				}
				else
				{
					try
					{
						folderContents = GetFolderContents(folderContentsRequest, objectDataRequest, folderDataRequest, this.GetFolderItem(providedIdentity.Id));
					}
					catch (IOException ex)
					{
						// Access Denied
						if ((ex.HResult == SystemErrorCodes.MakeHRFromErrorCode(59)) || (ex.HResult == SystemErrorCodes.MakeHRFromErrorCode(87)))
							throw new AccessDeniedException("0x" + ex.HResult.ToString("X"));
						throw;
					}
				}
				return folderContents;
			});
		}

		public IEnumerable<ObjectVersionDataResponse> GetObjectData(
			IReadOnlyList<ObjectVersionIdentity> identities,
			ObjectVersionDataRequest request)
		{
			// GetObjectDataResponse catches every exception, so a failing identity becomes an
			// error response instead of aborting the batch; only cancellation ends the call early.
			var objects = new List<ObjectVersionDataResponse>();
			this.UserIdentityScope(() => {
				// Shared by all the identities, so objects in the same parent folder compute that
				// folder's Location only once.
				var commonLocationData = new Dictionary<FolderIdentity, Location>();
				foreach (var identity in identities)
				{
					this.StopToken.ThrowIfCancellationRequested();
					objects.Add(this.GetObjectDataResponse(identity, request, commonLocationData));
				}
			});
			return objects;
		}

		public IEnumerable<FolderDataResponse> GetFolderData(
			IReadOnlyList<FolderIdentity> folderIds,
			FolderDataRequest request)
		{
			var folders = new List<FolderDataResponse>();

			this.UserIdentityScope(() => {
				var commonLocationData = new Dictionary<FolderIdentity, Location>();

				foreach (var folderIdentity in folderIds)
				{
					this.StopToken.ThrowIfCancellationRequested();

					// The root's data is synthesized: a root FolderInfo with the top-level icon,
					// and, when permissions are read, a single entry granting every permission to
					// the all-users subject.
					if (FolderItemUtilities.DoesIdentityRepresentRoot(folderIdentity.Id))
					{
						var data = new FolderData(folderIdentity);
						if (request.FolderInfo.Usage == RequestPartUsage.Read)
						{
							data.FolderInfo = FolderInfo.CreateRootFolder(new FolderIdentity("D:"), "network-folder");
						}
						if (request.Permissions.Usage == RequestPartUsage.Read)
						{
							var permissions = new ObjectPermissions(MFilesUserGroupSubject.AllInternalAndExternalUsers);
							permissions.SetAllPermissions(PermissionType.Allow);
							data.Permissions = new FolderPermissionsCollection(new ObjectPermissionsCollection() { permissions });
						}

						folders.Add(new FolderDataResponse(folderIdentity, data));
					}
					else
					{
						// Unlike in GetObjectData, a failure while resolving a non-root identity
						// is not caught, and it aborts the whole call.
						var item = this.GetFolderItem(folderIdentity.Id);
						FolderDataResponse response = GetFolderData(folderIdentity, item, request, commonLocationData);
						folders.Add(response);
					}
				}
			});

			return folders;
		}

		/// <summary>
		/// Fills only the parts whose usage is Read. Object data is skipped for location roots. If
		/// reading it fails, that error replaces the whole folder response, and the folder info and
		/// permissions already read are discarded.
		/// </summary>
		internal FolderDataResponse GetFolderData(FolderIdentity identity, FolderItem folderItem, FolderDataRequest request, Dictionary<FolderIdentity, Location> commonLocationData)
		{
			var folderContents = new FolderData(identity);
			if (request.FolderInfo.Usage == RequestPartUsage.Read)
			{
				folderContents.FolderInfo = folderItem.GetAsFolderInfo();
			}

			if (request.Permissions.Usage == RequestPartUsage.Read)
			{
				folderContents.Permissions = new FolderPermissionsCollection(this.GetItemPermissions(folderItem, request.Permissions));
			}

			if (request.ObjectData.Usage == RequestPartUsage.Read && !folderItem.IsLocationRoot())
			{
				var objectDataResponse = GetObjectDataResponse(folderItem.GetObjectVersionIdentity(), folderItem, request.ObjectData.Request, commonLocationData);
				if (objectDataResponse.Error != null)
					return new FolderDataResponse(identity, objectDataResponse.Error);

				folderContents.ObjectData = objectDataResponse.Result;
			}

			return new FolderDataResponse(identity, folderContents);
		}

		/// <summary>
		/// NotFoundException becomes a NotFound error with a formatted message,
		/// UnauthorizedAccessException becomes AccessDenied, and any other exception becomes Other.
		/// A batch caller therefore gets an error response for the item instead of an exception.
		/// </summary>
		internal ObjectVersionDataResponse GetObjectDataResponse(
			ObjectVersionIdentity originalIdentity, 
			FolderItem item, 
			ObjectVersionDataRequest request, 
			Dictionary<FolderIdentity, Location> commonLocationData)
		{
			try
			{
				var data = this.GetObjectVersionData(item, request, commonLocationData);
				return new ObjectVersionDataResponse(originalIdentity, data);
			}
			catch (NotFoundException ex)
			{
				return new ObjectVersionDataResponse(originalIdentity, new ErrorInfo(ErrorType.NotFound, string.Format(ErrorStrings.ObjectNotFound, originalIdentity.ToString()), ex));
			}
			catch (UnauthorizedAccessException ex)
			{
				return new ObjectVersionDataResponse(originalIdentity, new ErrorInfo(ErrorType.AccessDenied, ex));
			}
			catch (Exception ex)
			{
				return new ObjectVersionDataResponse(originalIdentity, new ErrorInfo(ErrorType.Other, ex));
			}
		}

		/// <summary>
		/// Maps errors the same way as the overload above, but also resolves the FolderItem inside
		/// the try, so an identity that cannot be resolved is reported as an error response too.
		/// </summary>
		private ObjectVersionDataResponse GetObjectDataResponse(
			ObjectVersionIdentity originalIdentity,
			ObjectVersionDataRequest request,
			Dictionary<FolderIdentity, Location> commonLocationData)
		{
			try
			{
				FolderItem item = this.GetFolderItem(originalIdentity.Id);
				var data = this.GetObjectVersionData(item, request, commonLocationData);
				return new ObjectVersionDataResponse(originalIdentity, data);
			}
			catch (NotFoundException ex)
			{
				return new ObjectVersionDataResponse(originalIdentity, new ErrorInfo(ErrorType.NotFound, string.Format(ErrorStrings.ObjectNotFound, originalIdentity.ToString()), ex));
			}
			catch (UnauthorizedAccessException ex)
			{
				return new ObjectVersionDataResponse(originalIdentity, new ErrorInfo(ErrorType.AccessDenied, ex));
			}
			catch (Exception ex)
			{
				return new ObjectVersionDataResponse(originalIdentity, new ErrorInfo(ErrorType.Other, ex));
			}
		}

		private ObjectVersionData GetObjectVersionData(FolderItem item, ObjectVersionDataRequest request, Dictionary<FolderIdentity, Location> commonLocationData)
		{
			// The identity in the response comes from the item's current state, not from the
			// request.
			ObjectVersionData data = new ObjectVersionData(item.GetObjectVersionIdentity());

			if (request.ObjectVersionInfo.Usage == RequestPartUsage.Read)
			{
				data.ObjectVersionInfo = this.GetObjectInfo(item, request.ObjectVersionInfo);
			}

			// The shared cache is checked first, and a cached Location is used for any usage other
			// than None. A missing one is computed and stored only for Read usage. Example: for
			// two files in one folder with Read usage, the first computes the parent's Location
			// and the second reuses it.
			if (request.Location.Usage != RequestPartUsage.None)
			{
				var parentFolder = item.GetParentFolderIdentity();
				Location commonLocationForFolder;
				if (commonLocationData.TryGetValue(parentFolder, out commonLocationForFolder))
				{
					data.Location = commonLocationForFolder;
				}
				else if (request.Location.Usage == RequestPartUsage.Read)
				{
					data.Location = GetFolderAsLocation(parentFolder);
					commonLocationData.Add(parentFolder, data.Location);
				}
			}

			// With OptimizeForHighLatency set, properties are read only for Read usage; without it
			// they are read for any usage other than None. IndexingInfo below follows the same
			// rule.
			if (request.Properties.Usage == RequestPartUsage.Read ||
				(!this.CustomConfiguration.OptimizeForHighLatency &&
				request.Properties.Usage != RequestPartUsage.None))
			{
				data.Properties = GetObjectProperties(item);
			}

			if (request.Permissions.Usage == RequestPartUsage.Read)
			{
				data.Permissions = this.GetItemPermissions(item, request.Permissions);
			}

			if (request.IndexingInfo.Usage == RequestPartUsage.Read ||
				(!this.CustomConfiguration.OptimizeForHighLatency &&
				request.IndexingInfo.Usage != RequestPartUsage.None))
			{
				data.IndexingInfo = this.GetIndexingInfo(item, request.IndexingInfo);
			}

			return data;
		}

		/// <summary>
		/// Publishes the full path under one fixed property name, for both files and folders; any
		/// other item type gets an empty collection.
		/// </summary>
		private PropertyValueCollection GetObjectProperties(FolderItem item)
		{
			PropertyValueCollection result = new PropertyValueCollection();
			if (item.Type == FolderItem.ItemType.File)
			{
				result.Add(new TextPropertyValue("CyviRel.NFConnector.Path", item.AsFile().FullName));
			}
			if (item.Type == FolderItem.ItemType.Folder)
			{
				result.Add(new TextPropertyValue("CyviRel.NFConnector.Path", item.AsDirectory().FullName));
			}
			return result;
		}

		/// <summary>
		/// Turns each explicit and inherited access rule of the item into its own ObjectPermissions
		/// for the rule's SID. Every right that matches is set to Allow or Deny according to the
		/// rule's type.
		/// </summary>
		private ObjectPermissionsCollection GetItemPermissions(FolderItem folderItem, PermissionsRequest requestPermissionsRequest)
		{
			ObjectPermissionsCollection result = new ObjectPermissionsCollection();
			NativeFileSystemSecurity security = null;
			try
			{
				security = folderItem.GetAccessControl();
			}
			catch (SystemException ex)
			{
				// Unauthorized access keeps its type so that callers report AccessDenied. Any
				// other system failure while reading the ACL is reported as not found, with the
				// cause attached only when diagnostic data is allowed in errors.
				if (ex is UnauthorizedAccessException)
				{
					throw;
				}
				if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
				{
					throw new NotFoundException(ex);
				}
				throw new NotFoundException();
			}
			// Rules are requested as SecurityIdentifier, so IdentityReference.Value is a SID
			// string that GetSubjectBySid can use as a key.
			var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<NativeFileSystemAccessRule>();
			foreach (var rule in rules)
			{
				var subject = this.GetSubjectBySid(rule.IdentityReference.Value);
				var permission = rule.AccessControlType == AccessControlType.Allow ? PermissionType.Allow : PermissionType.Deny;
				ObjectPermissions permissions = new ObjectPermissions(subject);
				if (folderItem.Type == FolderItem.ItemType.Folder)
				{
					// For folders the configured rule decides what read means: Read needs every
					// bit of FileSystemRights.Read, while ListFolderContents needs only ReadData.
					// Example: an Allow rule holding just ReadData grants Read under
					// ListFolderContents and leaves Read unset under Read. An unknown setting
					// aborts with ConnectorException.
					switch (this.CustomConfiguration.FolderReadAccessRule)
					{
						case FolderReadAccessRule.Read:
							if ((rule.FileSystemRights & FileSystemRights.Read) == FileSystemRights.Read)
							{
								permissions.Read = permission;
							}
							break;
						case FolderReadAccessRule.ListFolderContents:
							if ((rule.FileSystemRights & FileSystemRights.ReadData) == FileSystemRights.ReadData)
							{
								permissions.Read = permission;
							}
							break;
						default:
							throw new ConnectorException(ErrorType.Other, "Unknown listing rights.");
					}
				}
				else
				{
					if ((rule.FileSystemRights & FileSystemRights.Read) == FileSystemRights.Read)
					{
						permissions.Read = permission;
					}
				}

				// Each check needs all the bits of its flag, so a rule holding only part of Write
				// does not set Edit.
				if ((rule.FileSystemRights & FileSystemRights.Write) == FileSystemRights.Write)
				{
					permissions.Edit = permission;
				}

				if ((rule.FileSystemRights & FileSystemRights.ChangePermissions) == FileSystemRights.ChangePermissions)
				{
					permissions.ChangePermissions = permission;
				}

				// Either delete right on its own is enough to set Delete.
				if ((rule.FileSystemRights & FileSystemRights.Delete) == FileSystemRights.Delete ||
					(rule.FileSystemRights & FileSystemRights.DeleteSubdirectoriesAndFiles) == FileSystemRights.DeleteSubdirectoriesAndFiles)
				{
					permissions.Delete = permission;
				}

				// Full control overrides the single rights set above and gives every permission
				// the rule's type.
				if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
				{
					permissions.SetAllPermissions(permission);
				}

				// Rules are not merged, so a SID with several rules appears several times in the
				// result.
				result.Add(permissions);
			}
			return result;
		}

		/// <summary>
		/// Builds a subject for a SID, returning the cached one while it is still valid. Each
		/// configured override, when its ID is available, maps one fixed SID to the configured
		/// user-group ID. Every other SID is looked up in the directory through PrincipalContext.
		/// </summary>
		private Subject GetSubjectBySid(string sid)
		{
			CachedSubject result = null;
			subjectCacheBySid.TryGetValue(sid, out result);
			if (result != null && result.IsValid)
				return result.Subject;
			Subject subject = null;
			if (this.CustomConfiguration.AuthenticatedUsersOverride?.IsIDAvailable == true && sid == "S-1-5-11")
			{
				subject = new MFilesUserGroupSubject(this.CustomConfiguration.AuthenticatedUsersOverride.ID);
			}
			else if (this.CustomConfiguration.EveryoneOverride?.IsIDAvailable == true && sid == "S-1-1-0")
			{
				subject = new MFilesUserGroupSubject(this.CustomConfiguration.EveryoneOverride.ID);
			}
			else
			{
				try
				{
					using (Principal principal = Principal.FindByIdentity(this.PrincipalContext, IdentityType.Sid, sid))
					{
						if (principal != null)
							subject = principal is GroupPrincipal ? (Subject)Subject.Group(sid, principal.Name ?? sid) : Subject.User(sid, principal.Name ?? sid);
					}
				}
				catch (PrincipalOperationException)
				{
					// Principals that cannot be resolved are treated as groups below.
				}

				// A SID that is not found, or cannot be resolved, becomes a group named by the SID
				// itself, and this result is cached like any other.
				if (subject == null)
				{
					var displayName = sid;
					subject = Subject.Group(sid, displayName);
				}
			}

			// The indexer overwrites an entry that is no longer valid.
			subjectCacheBySid[sid] = new CachedSubject(subject);
			return subject;
		}

		/// <summary>
		/// Only the item's last change time is reported; the request itself is not consulted.
		/// </summary>
		private IndexingInfo GetIndexingInfo(
			FolderItem folderItem,
			IndexingInfoRequest request)
		{
			return new IndexingInfo()
			{
				LastChange = folderItem.LastChangeTimeForIndexingUtc
			};
		}

		/// <summary>
		/// Lookup failures are mapped to connector exceptions. The cause is attached only when
		/// IncludeDiagnosticDataInErrors is set, and in that case an access denial also carries the
		/// item's full path.
		/// </summary>
		private ObjectVersionInfo GetObjectInfo(FolderItem folderItem, ObjectVersionInfoRequest request)
		{
			ObjectVersionInfo item = null;
			try
			{
				item = folderItem.GetObjectInfo(this.FileNameEncoder);
				item.ObjectCapabilities = this.GetObjectCapabilities(folderItem);
			}
			catch (DirectoryNotFoundException ex1)
			{
				if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
				{
					throw new NotFoundException(ex1);
				}
				throw new NotFoundException();
			}
			catch (FileNotFoundException ex2)
			{
				if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
				{
					throw new NotFoundException(ex2);
				}
				throw new NotFoundException();
			}
			catch (UnauthorizedAccessException ex)
			{
				if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
				{
					throw new AccessDeniedException(folderItem.FullPath, ex);
				}
				throw new AccessDeniedException();
			}

			return item;
		}

		/// <summary>
		/// Files can be edited, destroyed and renamed. Delete is offered only in Destructive or
		/// HiddenFile mode and undelete only in HiddenFile mode, which matches what DeleteObjects
		/// and UndeleteObjects carry out. Folders keep default capabilities, and any other item
		/// type is treated as not found.
		/// </summary>
		private ObjectCapabilities GetObjectCapabilities(FolderItem folderItem)
		{
			ObjectCapabilities capabilities = new ObjectCapabilities();
			if (folderItem.Type == FolderItem.ItemType.File)
			{
				capabilities.EditableFiles = true;
				capabilities.CanBeDeleted = this.CustomConfiguration.DeleteBehaviorMode == DeleteBehavior.Destructive || this.CustomConfiguration.DeleteBehaviorMode == DeleteBehavior.HiddenFile;
				capabilities.CanBeUndeleted = this.CustomConfiguration.DeleteBehaviorMode == DeleteBehavior.HiddenFile;
				capabilities.CanBeDestroyed = true;
				capabilities.CanBeRenamed = true;
			}
			else if (folderItem.Type != FolderItem.ItemType.Folder) // FolderItem.ItemType.Folder does not have any special capabilities
			{
				throw new NotFoundException();
			}
			return capabilities;
		}

		/// <summary>
		/// Each version gets its own impersonation scope in the private overload below, so a
		/// missing or denied item becomes a not-visible response instead of ending the batch.
		/// </summary>
		public IEnumerable<VersionVisibilityCheckResponse> GetVersionVisibilityToUser(
			IReadOnlyList<ObjectVersionIdentity> versions)
		{
			var result = new List<VersionVisibilityCheckResponse>();

			foreach (var requestedVersion in versions)
			{
				this.StopToken.ThrowIfCancellationRequested();
				result.Add(this.GetVersionVisibilityToUser(requestedVersion));
			}

			return result;
		}

		public IEnumerable<FileAccessCheckResponse> GetFileReadAccessForUser(IReadOnlyList<ObjectFileVersionIdentity> fileVersions)
		{
			var versionVisibilityCheckResults = new List<FileAccessCheckResponse>();

			this.UserIdentityScope(() => {
				foreach (var requestedFileVersion in fileVersions)
				{
					this.StopToken.ThrowIfCancellationRequested();

					// Read access is tested by opening the file and closing it at once. Denial or
					// a missing file gives a denied response, while a folder identity throws
					// NotSupportedException, which ends the whole call.
					bool readAllowed = false;
					try
					{
						FolderItem folderItem = this.GetFolderItem(requestedFileVersion.Id);
						if (folderItem.Type == FolderItem.ItemType.File)
						{
							using (folderItem.AsFile().Open(System.IO.FileMode.Open)) { }
							readAllowed = true;
						}
						else
						{
							throw new NotSupportedException();
						}
					}
					catch (UnauthorizedAccessException)
					{
						readAllowed = false;
					}
					catch (FileNotFoundException)
					{
						readAllowed = false;
					}

					if (readAllowed)
					{
						versionVisibilityCheckResults.Add(FileAccessCheckResponse.CreateReadAllowed(requestedFileVersion));
					}
					else
					{
						versionVisibilityCheckResults.Add(FileAccessCheckResponse.CreateReadDenied(requestedFileVersion));
					}
				}
			});

			return versionVisibilityCheckResults;
		}

		/// <summary>
		/// A latest-version request for an existing item is visible at its current version, and so
		/// is an exact match. An existing item at another version is reported as another visible
		/// version, together with its info. A missing item is not visible, and NotFound or
		/// AccessDenied also mean not visible, including those produced by UserIdentityScope.
		/// </summary>
		private VersionVisibilityCheckResponse GetVersionVisibilityToUser(ObjectVersionIdentity requestedVersion)
		{
			VersionVisibilityCheckResponse result = null;

			try
			{
				this.UserIdentityScope(() => {
					FolderItem item = this.GetFolderItem(requestedVersion.Id);
					var actualVersion = item.GetObjectVersionIdentity();

					if (requestedVersion.IsLatest && item.Exists)
					{
						// The path exists when it should exist
						result = VersionVisibilityCheckResponse.CreateVisible(requestedVersion, actualVersion);
						return;
					}

					if (item.Exists)
					{
						// The requested version states the exact version that is supposed to exist...
						if (actualVersion.Equals(requestedVersion))
						{
							{
								result = VersionVisibilityCheckResponse.CreateVisible(requestedVersion, actualVersion);
								return;
							}
						}
						else
						{
							ObjectVersionInfo objectInfo = item.GetObjectInfo(this.FileNameEncoder);
							if (requestedVersion.IsLatest)
							{
								// It's the version that should exist
								result = VersionVisibilityCheckResponse.CreateVisible(requestedVersion, actualVersion);
								return;
							}
							else
							{
								// It's not the version in question, yet it is a valid version
								result = VersionVisibilityCheckResponse.CreateAnotherVersionVisible(requestedVersion, objectInfo);
								return;
							}
						}
					}
					result = VersionVisibilityCheckResponse.CreateObjectNotVisible(requestedVersion);
				});
			}
			catch (NotFoundException)
			{
				// Not visible due to the access issues
				result = VersionVisibilityCheckResponse.CreateObjectNotVisible(requestedVersion);
			}
			catch (AccessDeniedException)
			{
				// Not visible due to the access issues
				result = VersionVisibilityCheckResponse.CreateObjectNotVisible(requestedVersion);
			}

			return result;
		}

		/// <summary>
		/// In single mode the fixed location identity must exist, or authentication fails. In
		/// multiple mode each location is checked. Example: with three locations, one missing, one
		/// present and one denied, NotFoundException is thrown; if none is present,
		/// AuthenticationFailedException is thrown; if all three deny access, Ping succeeds.
		/// </summary>
		public void Ping()
		{
			this.UserIdentityScope(() =>
			{
				if (this.CustomConfiguration.LocationMode == LocationMode.Single)
				{
					if (!this.GetFolderItem("D:").Exists)
						throw new AuthenticationFailedException(new NotFoundException(ErrorStrings.LocationPathNotFound));
				}
				else
				{
					bool locationInaccessible = false;
					bool locationCheckOk = false;
					foreach (var locationInfo in LocationSettings.Locations)
					{
						try
						{
							if (!this.GetFolderItem(FolderItem.RootFolderId + locationInfo.Identity).Exists)
							{
								ConnectorDiagnostics.ReportTextWithSensitivity($"The location could not be accessed: {locationInfo.Identity}", locationInfo.Path);
								ConnectorDiagnostics.Flush();
								locationInaccessible = true;
							}
							else
							{
								locationCheckOk = true;
							}
						}
						catch (UnauthorizedAccessException)
						{
							// Locations the user may not read are neither counted as missing nor
							// as reachable.
							continue;
						}
					}

					if (locationInaccessible)
					{
						if (!locationCheckOk)
							throw new AuthenticationFailedException(new NotFoundException(ErrorStrings.LocationPathNotFound));
						throw new NotFoundException(ErrorStrings.LocationPathNotFound);
					}
				}
			});
			// Discarding the cached context after every ping makes the next directory lookup build
			// a new one.
			this.principalContext?.Dispose();
			this.principalContext = null;
		}

		/// <summary>
		/// Overwrites the file in place under impersonation and returns the identity read again
		/// through objectId.
		/// </summary>
		public ObjectVersionIdentity UploadFile(
			ObjectVersionIdentity objectId,
			FileVersionIdentity fileId,
			Stream content)
		{
			FolderItem folderItem = null;
			try
			{
				return this.UserIdentityScope(() => {
					folderItem = this.GetFolderItem(fileId.Id);
					NativeFileInfo writeStream = folderItem.AsFile();
					NativeFileInfo existingFileInfo = folderItem.AsFile();

					// With backup protection, an upload made while no backup exists first copies
					// the current file, which UndoCheckout can later restore; later uploads keep
					// that first copy. If the copy fails, any partial backup is deleted before the
					// error is rethrown.
					if (this.CustomConfiguration.DataIntegrityProtection.ProtectionMode == DataIntegrityProtectionMode.UseBackupFile)
					{
						var backupInfo = new BackupFileInfo(existingFileInfo, this.CustomConfiguration.DataIntegrityProtection.BackupFilePrefix);
						if (!backupInfo.Exists)
						{
							try
							{
								backupInfo.Create();
							}
							catch
							{
								if (backupInfo.Exists)
								{
									backupInfo.Delete();
								}
								throw;
							}
						}
					}

					// Check-out marks files read-only, so the attribute is cleared for the write
					// and put back in finally whatever happens. Truncate empties the file before
					// the new content is copied in.
					bool wasReadOnly = writeStream.IsReadOnly;
					var lastWriteTime = writeStream.LastWriteTimeUtc;
					try
					{
						writeStream.IsReadOnly = false;
						using (var stream = writeStream.Open(FileMode.Truncate))
						{
							content.CopyTo(stream);
						}
					}
					catch
					{
						try
						{
							// On failure the previous last write time is put back. An error while
							// doing so is ignored, so the original exception still surfaces.
							writeStream.LastWriteTimeUtc = lastWriteTime;
						}
						catch
						{ }
						throw;
					}
					finally
					{
						writeStream.IsReadOnly = wasReadOnly;
					}
					// Read after writing, so the identity reflects the new content.
					return this.GetFolderItem(objectId.Id).GetObjectVersionIdentity();
				});
			}
			catch (DirectoryNotFoundException ex1)
			{
				if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
				{
					throw new NotFoundException(ex1);
				}
				throw new NotFoundException();
			}
			catch (FileNotFoundException ex2)
			{
				if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
				{
					throw new NotFoundException(ex2);
				}
				throw new NotFoundException();
			}
			catch (UnauthorizedAccessException ex)
			{
				if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
				{
					throw new AccessDeniedException(folderItem?.FullPath ?? fileId.Id, ex);
				}
				throw new AccessDeniedException();
			}
			catch (Exception ex)
			{
				throw new ConnectorException(ErrorType.Other, ErrorStrings.ErrorsWhileUploading, ex);
			}
		}

		/// <summary>
		/// Handles files according to DeleteBehaviorMode: None leaves the file alone, HiddenFile
		/// sets the hidden attribute and updates the write time, and Destructive deletes it.
		/// Example: with three items where the second fails, a cancellable call returns one
		/// response plus the error. A non-cancellable call returns two responses and keeps the last
		/// error caught.
		/// </summary>
		public ObjectOperationResult DeleteObjects(
			IReadOnlyList<ObjectVersionIdentity> objectIdentifiers,
			bool cancellable,
			ObjectVersionDataRequest request)
		{
			var objectUpdateInfos = new List<UpdatedObjectVersionDataResponse>();
			Exception exception = null;

			this.UserIdentityScope(() => {
				var commonLocationData = new Dictionary<FolderIdentity, Location>();
				foreach (var identity in objectIdentifiers)
				{
					if (exception != null && cancellable)
						return;

					try
					{
						if (cancellable)
							this.StopToken.ThrowIfCancellationRequested();

						var requestedObjectVersion = identity;

						FolderItem folderItem = null;
						try
						{
							folderItem = this.GetFolderItem(identity.Id);
							if (folderItem.Type == FolderItem.ItemType.File)
							{
								var object2Delete = folderItem.AsFile();
								switch (this.CustomConfiguration.DeleteBehaviorMode)
								{
									case DeleteBehavior.None:
										break;
									case DeleteBehavior.HiddenFile:
										object2Delete.Attributes = object2Delete.Attributes | System.IO.FileAttributes.Hidden;
										object2Delete.LastWriteTimeUtc = DateTime.UtcNow;
										break;
									case DeleteBehavior.Destructive:
										object2Delete.Delete();
										break;
									default:
										throw new ApplicationException();
								}
							}
							else if (folderItem.Type == FolderItem.ItemType.Folder)
							{
								throw new ConnectorException(ErrorType.Other, ErrorStrings.DeleteOrDestroyDirectoriesNotSupported);
							}
							else
							{
								throw new NotFoundException();
							}
						}
						catch (DirectoryNotFoundException ex1)
						{
							if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
							{
								throw new NotFoundException(ex1);
							}
							throw new NotFoundException();
						}
						catch (FileNotFoundException ex2)
						{
							if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
							{
								throw new NotFoundException(ex2);
							}
							throw new NotFoundException();
						}
						catch (UnauthorizedAccessException ex)
						{
							if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
							{
								throw new AccessDeniedException(folderItem?.FullPath ?? identity.Id, ex);
							}
							throw new AccessDeniedException();
						}

						// Non-destructive modes read the item again so the response shows its new
						// state; a deleted file is reported as deleted without being read.
						if (this.CustomConfiguration.DeleteBehaviorMode != DeleteBehavior.Destructive)
						{
							FolderItem item = this.GetFolderItem(identity.Id);
							objectUpdateInfos.Add(new UpdatedObjectVersionDataResponse(this.GetObjectDataResponse(requestedObjectVersion, item, request, commonLocationData)));
						}
						else
						{
							objectUpdateInfos.Add(new UpdatedObjectVersionDataResponse(requestedObjectVersion, UnavailabilityReason.Deleted));
						}
					}
					catch (Exception ex)
					{
						exception = ex;
					}
				}
			});

			return new ObjectOperationResult(objectUpdateInfos, exception);
		}

		/// <summary>
		/// Uses the same per-item error handling as DeleteObjects. HiddenFile clears the hidden
		/// attribute and updates the write time, and None changes nothing. A non-file item raises
		/// ApplicationException, which is recorded as the error for that item.
		/// </summary>
		public ObjectOperationResult UndeleteObjects(
			IReadOnlyList<ObjectVersionIdentity> objectIdentifiers,
			bool cancellable,
			ObjectVersionDataRequest request)
		{
			if (this.CustomConfiguration.DeleteBehaviorMode == DeleteBehavior.Destructive)
			{
				// If the object has been removed for good, we cannot do anything about it: there is no recycle-bin nor a place to restore the object from
				throw new NotImplementedException();
			}
			var objectUpdateInfos = new List<UpdatedObjectVersionDataResponse>();
			Exception exception = null;

			this.UserIdentityScope(() => {
				var commonLocationData = new Dictionary<FolderIdentity, Location>();
				foreach (var identity in objectIdentifiers)
				{
					if (exception != null && cancellable)
						return;

					try
					{
						if (cancellable)
							this.StopToken.ThrowIfCancellationRequested();

						var requestedObjectVersion = identity;

						FolderItem folderItem = null;
						try
						{
							folderItem = this.GetFolderItem(identity.Id);
							if (folderItem.Type != FolderItem.ItemType.File)
							{
								throw new ApplicationException();
							}

							switch (this.CustomConfiguration.DeleteBehaviorMode)
							{
								case DeleteBehavior.HiddenFile:
									NativeFileInfo fileItem = folderItem.AsFile();
									fileItem.Attributes = fileItem.Attributes & ~System.IO.FileAttributes.Hidden;
									fileItem.LastWriteTimeUtc = DateTime.UtcNow;
									break;
								case DeleteBehavior.None:
									// There is nothing to do if there is no remove behavior.
									break;
								case DeleteBehavior.Destructive:
									// If the object has been removed for good, we cannot do anything about it.
								default:
									throw new ApplicationException();
							}
						}
						catch (DirectoryNotFoundException ex1)
						{
							if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
							{
								throw new NotFoundException(ex1);
							}
							throw new NotFoundException();
						}
						catch (FileNotFoundException ex2)
						{
							if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
							{
								throw new NotFoundException(ex2);
							}
							throw new NotFoundException();
						}
						catch (UnauthorizedAccessException ex)
						{
							if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
							{
								throw new AccessDeniedException(folderItem?.FullPath ?? identity.Id, ex);
							}
							throw new AccessDeniedException();
						}

						// Read again after the change, so the response shows the restored
						// attributes.
						var currentOrRestoredObject = this.GetFolderItem(identity.Id);
						objectUpdateInfos.Add(new UpdatedObjectVersionDataResponse(this.GetObjectDataResponse(requestedObjectVersion, currentOrRestoredObject, request, commonLocationData)));
					}
					catch (Exception ex)
					{
						exception = ex;
					}
				}
			});

			return new ObjectOperationResult(objectUpdateInfos, exception);
		}

		/// <summary>
		/// Deletes files whatever the delete mode is. A file that is already missing counts as
		/// destroyed and is reported as deleted, while a folder raises an error that is recorded
		/// for the item.
		/// </summary>
		public ObjectOperationResult DestroyObjects(
			IReadOnlyList<ObjectVersionIdentity> objectIdentifiers,
			bool cancellable,
			ObjectVersionDataRequest request)
		{
			var objectUpdateInfos = new List<UpdatedObjectVersionDataResponse>();
			Exception exception = null;

			this.UserIdentityScope(() => {
				foreach (var identity in objectIdentifiers)
				{
					if (cancellable && exception != null)
						return;

					try
					{
						if (cancellable)
							this.StopToken.ThrowIfCancellationRequested();

						var requestedObjectVersion = identity;

						FolderItem folderItem = null;
						try
						{
							folderItem = this.GetFolderItem(identity.Id);
							if (folderItem.Type == FolderItem.ItemType.File)
							{
								var object2Destroy = folderItem.AsFile();
								object2Destroy.Delete();
							}
							else if (folderItem.Type == FolderItem.ItemType.Folder)
							{
								throw new ConnectorException(ErrorType.Other, ErrorStrings.DeleteOrDestroyDirectoriesNotSupported);
							}
							else
							{
								throw new NotFoundException();
							}
						}
						catch (DirectoryNotFoundException ex1)
						{
							if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
							{
								throw new NotFoundException(ex1);
							}
							throw new NotFoundException();
						}
						catch (FileNotFoundException){}
						catch (UnauthorizedAccessException ex)
						{
							if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
							{
								throw new AccessDeniedException(folderItem?.FullPath ?? identity.Id, ex);
							}
							throw new AccessDeniedException();
						}

						objectUpdateInfos.Add(new UpdatedObjectVersionDataResponse(requestedObjectVersion, UnavailabilityReason.Deleted));
					}
					catch (Exception ex)
					{
						exception = ex;
					}
				}
			});

			return new ObjectOperationResult(objectUpdateInfos, exception);
		}

		/// <summary>
		/// FileOperator performs the rename and returns the renamed item, whose data is then read
		/// with a fresh location cache. RenameFile differs only in also passing the new extension.
		/// </summary>
		public ObjectVersionData RenameObject(ObjectVersionIdentity identity, string newName, ObjectVersionDataRequest request)
		{
			return this.UserIdentityScope(() =>
			{
				var renamedObject = FileOperator.RenameSingleFileImpl(identity, newName, null);
				return this.GetObjectVersionData(renamedObject, request, new Dictionary<FolderIdentity, Location>());
			});
		}

		public ObjectVersionData RenameFile(
			ObjectVersionIdentity objectId,
			FileVersionIdentity fileId,
			string newName,
			string newExtension,
			ObjectVersionDataRequest request)
		{
			return this.UserIdentityScope(() =>
			{
				var renamedObject = FileOperator.RenameSingleFileImpl(objectId, newName, newExtension);
				return this.GetObjectVersionData(renamedObject, request, new Dictionary<FolderIdentity, Location>());
			});
		}

		public ObjectOperationResult CheckOut(
			IReadOnlyList<ObjectVersionIdentity> itemIdsToLock,
			bool cancellable,
			ObjectVersionDataRequest request)
		{
			// A non-cancellable call uses IgnoreAll and a cancellable one uses Throw. An already
			// read-only file is reported as locked, and with backup protection an existing backup
			// also blocks the lock. A request for a specific version must match the current one.
			return this.LockingOperation(itemIdsToLock, request, cancellable ? ErrorHandling.Throw : ErrorHandling.IgnoreAll, (identity, folderItem) =>
			{
				if (!identity.IsLatest && folderItem.GetObjectVersionIdentity() != identity)
				{
					throw new VersionMismatchException();
				}

				if (folderItem.Type == FolderItem.ItemType.File)
				{
					var file = folderItem.AsFile();
					if (file.IsReadOnly)
					{
						throw new AlreadyLockedException();
					}
					if (this.CustomConfiguration.DataIntegrityProtection.ProtectionMode == DataIntegrityProtectionMode.UseBackupFile)
					{
						var backupInfo = new BackupFileInfo(file, this.CustomConfiguration.DataIntegrityProtection.BackupFilePrefix);
						if (backupInfo.Exists)
						{
							throw new ConnectorException(ErrorType.Other, ErrorStrings.BackupFileAlreadyExists);
						}
					}
					file.IsReadOnly = true;
				}
				else if (folderItem.Type != FolderItem.ItemType.Folder) // Any other locking is ignored.
				{
					throw new NotFoundException();
				}
			});
		}

		/// <summary>
		/// Returns false at the first file whose version differs or that is not read-only. Folders
		/// pass without any check, and other item types throw NotFoundException.
		/// </summary>
		public bool VerifyCheckedOut(IReadOnlyList<ObjectVersionIdentity> objectsToCheck)
		{
			bool lockOk = true;

			this.UserIdentityScope(() => {
				foreach (var identity in objectsToCheck)
				{
					FolderItem folderItem = this.GetFolderItem(identity.Id);

					if (folderItem.Type == FolderItem.ItemType.File)
					{
						var objectFolder = folderItem.GetObjectVersionIdentity();
						if (objectFolder != identity)
						{
							lockOk = false;
							return;
						}

						var file = folderItem.AsFile();
						if (!file.IsReadOnly)
						{
							lockOk = false;
							return;
						}
					}
					else if (folderItem.Type != FolderItem.ItemType.Folder) // Any other locking is ignored.
					{
						throw new NotFoundException();
					}
				}
			});

			return lockOk;
		}

		public ObjectOperationResult CheckIn(
			IReadOnlyList<ObjectVersionIdentity> itemIdsToRelease,
			bool cancellable,
			ObjectVersionDataRequest request)
		{
			// Check-in needs the exact version and the read-only mark; without either, the lock
			// counts as overridden. The mark is removed and any backup deleted, which keeps the
			// uploaded content.
			return this.LockingOperation(itemIdsToRelease, request, cancellable ? ErrorHandling.Throw : ErrorHandling.IgnoreAll, (identity, folderItem) => {
				if (folderItem.GetObjectVersionIdentity() != identity)
				{
					throw new LockOverriddenException();
				}

				if (folderItem.Type == FolderItem.ItemType.File)
				{
					var file = folderItem.AsFile();
					if (!file.IsReadOnly)
					{
						throw new LockOverriddenException();
					}

					file.IsReadOnly = false;
					
					if (this.CustomConfiguration.DataIntegrityProtection.ProtectionMode == DataIntegrityProtectionMode.UseBackupFile)
					{
						var backupInfo = new BackupFileInfo(file, this.CustomConfiguration.DataIntegrityProtection.BackupFilePrefix);
						if (backupInfo.Exists)
						{
							backupInfo.Delete();
						}
					}
				}
				else if (folderItem.Type != FolderItem.ItemType.Folder) // Any other locking is ignored.
				{
					throw new NotFoundException();
				}
			});
		}

		public ObjectOperationResult UndoCheckout(
			IReadOnlyList<ObjectVersionIdentity> itemIdsToDiscard,
			bool force,
			bool cancellable,
			ObjectVersionDataRequest request)
		{
			// A cancellable call uses IgnoreUnavailable, so missing or denied items become
			// per-item responses. A file that is not read-only raises UnauthorizedAccessException,
			// and a version mismatch raises FileNotFoundException; these are reported as
			// AccessDenied and NotFound. With backup protection the backup replaces the file and
			// is then deleted, which discards the uploaded changes.
			return this.LockingOperation(itemIdsToDiscard, request, cancellable ? ErrorHandling.IgnoreUnavailable : ErrorHandling.IgnoreAll, (identity, folderItem) => {
				if (folderItem.Type == FolderItem.ItemType.File)
				{
					var file = folderItem.AsFile();
					if (file.IsReadOnly)
					{
						if (folderItem.GetObjectVersionIdentity() == identity)
						{
							file.IsReadOnly = false;
						}
						else
						{
							throw new FileNotFoundException();
						}
					}
					else
					{
						throw new UnauthorizedAccessException();
					}
					if (this.CustomConfiguration.DataIntegrityProtection.ProtectionMode == DataIntegrityProtectionMode.UseBackupFile)
					{
						var backupInfo = new BackupFileInfo(file, this.CustomConfiguration.DataIntegrityProtection.BackupFilePrefix);
						if (backupInfo.Exists)
						{
							backupInfo.ReplaceOriginal();
							backupInfo.Delete();
						}
					}
				}
				else if (folderItem.Type != FolderItem.ItemType.Folder) // Any other locking is ignored.
				{
					throw new NotFoundException();
				}
			});
		}

		/// <summary>
		/// Runs fileOperation on each item inside one impersonation scope, then reads the item
		/// again to build its response. Under Throw, not-found and access errors become connector
		/// exceptions, and the outer catch records them as the single error and stops the loop. The
		/// caller therefore gets the responses so far plus the error, not a thrown exception.
		/// </summary>
		private ObjectOperationResult LockingOperation(
			IReadOnlyList<ObjectVersionIdentity> inputIds,
			ObjectVersionDataRequest request,
			ErrorHandling errorHandling,
			Action<ObjectVersionIdentity, FolderItem> fileOperation)
		{
			Exception localError = null;
			var resultDataLocal = new List<UpdatedObjectVersionDataResponse>();

			this.UserIdentityScope(() => {
				var commonLocationData = new Dictionary<FolderIdentity, Location>();
				foreach (var identity in inputIds)
				{
					try
					{
						FolderItem folderItem = null;
						try
						{
							folderItem = this.GetFolderItem(identity.Id);
							fileOperation(identity, folderItem);
							// Resolved again after the operation, so the response reflects the
							// changed attributes.
							FolderItem item = this.GetFolderItem(identity.Id);
							resultDataLocal.Add(new UpdatedObjectVersionDataResponse(this.GetObjectDataResponse(identity, item, request, commonLocationData)));
						}
						catch (DirectoryNotFoundException ex1)
						{
							if (errorHandling == ErrorHandling.Throw)
							{
								if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
								{
									throw new NotFoundException(ex1);
								}
								throw new NotFoundException();
							}
							resultDataLocal.Add(new UpdatedObjectVersionDataResponse(identity, ErrorType.NotFound));
						}
						catch (FileNotFoundException ex2)
						{
							if (errorHandling == ErrorHandling.Throw)
							{
								if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
								{
									throw new NotFoundException(ex2);
								}
								throw new NotFoundException();
							}
							resultDataLocal.Add(new UpdatedObjectVersionDataResponse(identity, ErrorType.NotFound));
						}
						catch (UnauthorizedAccessException ex)
						{
							if (errorHandling == ErrorHandling.Throw)
							{
								if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
								{
									throw new AccessDeniedException(folderItem?.FullPath ?? identity.Id, ex);
								}
								throw new AccessDeniedException();
							}
							resultDataLocal.Add(new UpdatedObjectVersionDataResponse(identity, ErrorType.AccessDenied));
						}
					}
					catch (Exception ex)
					{
						if (errorHandling != ErrorHandling.IgnoreAll)
						{
							localError = ex;
							return;
						}
						resultDataLocal.Add(new UpdatedObjectVersionDataResponse(identity, new ErrorInfo(ErrorType.Other, ex)));
					}
				}
			});

			return new ObjectOperationResult(resultDataLocal, localError);
		}

		/// <summary>
		/// Lets actions without a result share the same impersonation and error mapping.
		/// </summary>
		private void UserIdentityScope(Action action)
		{
			UserIdentityScope<object>(() => { action(); return null; });
		}

		/// <summary>
		/// The using block reverts impersonation before any catch below runs. Not-found and access
		/// errors become connector exceptions, keeping the cause only when diagnostic data is
		/// allowed in errors. Four specific Win32 error codes on an IOException become
		/// AuthenticationFailedException of kind AccountLocked; every other IOException passes
		/// through unchanged.
		/// </summary>
		private TResult UserIdentityScope<TResult>(Func<TResult> action)
		{
			// Without impersonation the access permissions would be those of the service account.
			// By impersonating the calling user, we transparently pass the permission handling to Windows.
			try
			{
				using (var context = System.Security.Principal.WindowsIdentity.Impersonate(this.UserCredentials.UserToken.DangerousGetHandle()))
				{
					return action();
				}
			}
			catch (AuthenticationException ex)
			{
				// no retry, most likely call leading to it would fail anyway in this case
				throw new AuthenticationFailedException(ex);
			}
			catch (DirectoryNotFoundException ex1)
			{
				if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
				{
					throw new NotFoundException(ex1);
				}
				throw new NotFoundException();
			}
			catch (FileNotFoundException ex2)
			{
				if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
				{
					throw new NotFoundException(ex2);
				}
				throw new NotFoundException();
			}
			catch (UnauthorizedAccessException ex)
			{
				if (this.CustomConfiguration.IncludeDiagnosticDataInErrors)
				{
					throw new AccessDeniedException(ex);
				}
				throw new AccessDeniedException();
			}
			catch (IOException ex)
			{
				// Special case: the impersonated account cannot be used any more.
				if ((ex.HResult == SystemErrorCodes.MakeHRFromErrorCode(1793)) ||
					(ex.HResult == SystemErrorCodes.MakeHRFromErrorCode(1907)) ||
					(ex.HResult == SystemErrorCodes.MakeHRFromErrorCode(1909)) ||
					(ex.HResult == SystemErrorCodes.MakeHRFromErrorCode(1938)))
				{
					// Unlikely that the retry could help in this case:
					throw new AuthenticationFailedException(ex, AuthenticationFailureKind.AccountLocked);
				}
				throw;
			}
		}

		/// <summary>
		/// Icons created before a failure are disposed before the error is rethrown, so a failed
		/// call hands out none.
		/// </summary>
		public IEnumerable<RepositoryIcon> GetIcons(IReadOnlyList<string> iconIds)
		{
			IList<RepositoryIcon> icons = new List<RepositoryIcon>();
			try
			{
				foreach (var iconId in iconIds)
				{
					var icon = new RepositoryIcon(iconId, this.GetIcon(iconId));
					icons.Add(icon);
				}
			}
			catch (Exception)
			{
				foreach (var icon in icons)
				{
					icon.Dispose();
				}
				throw;
			}
			return icons;
		}

		/// <summary>
		/// Only two icon ids are known, and "network-folder" is the one that GetFolderAsLocation
		/// and GetFolderData give to the root. Any other id throws FileNotFoundException, which
		/// GetIcons passes on.
		/// </summary>
		private Icon GetIcon(string iconId)
		{
			if (iconId == "network-folder")
			{
				return Resources.network_folder;
			}
			if (iconId == "network-folder-subfolder")
			{
				return Resources.network_folder_subfolder;
			}
			throw new FileNotFoundException(ErrorStrings.UnknownIconRequested);
		}

		/// <summary>
		/// The start and the outcome are reported to diagnostics, and an error is logged with its
		/// stack trace before being rethrown. Only the success path flushes the diagnostics.
		/// </summary>
		public UserData GetCurrentUserData(UserDataRequest request)
		{
			this.ConnectorDiagnostics.ReportText("GetCurrentUserData started.");
			UserData result;
			try
			{
				result = this.UserIdentityScope(() => { return this.GetCurrentUserDataImpl(request); });
			}
			catch (Exception ex)
			{
				this.ConnectorDiagnostics.ReportText($"Finished GetCurrentUserData with an error: {ex.Message}\n{ex.StackTrace}");
				throw;
			}
			this.ConnectorDiagnostics.ReportText("Finished GetCurrentUserData successfully.");
			this.ConnectorDiagnostics.Flush();
			return result;
		}

		private UserData GetCurrentUserDataImpl(UserDataRequest request)
		{
			// Please note that the UserPrincipal.Current.Sid is not what you would expect.
			// Please see the CLR source code how it's implemented to understand:
			// https://referencesource.microsoft.com/#System.DirectoryServices.AccountManagement/System/DirectoryServices/AccountManagement/UserPrincipal.cs

			// Thus we need to get the user via identity.

			string userNameWithDomain = this.UserCredentials.UserDomain + "\\" + this.UserCredentials.UserName;
			ConnectorDiagnostics.ReportTextWithSensitivity("Trying to find identity", userNameWithDomain);

			// The user is looked up by domain-qualified name, with retries. A missing user is
			// reported as not found, and the result identity is the user's SID.
			using (UserPrincipal identity = ActionWithRetry.WithRetry(this.ConnectorDiagnostics, () => UserPrincipal.FindByIdentity(this.PrincipalContext, userNameWithDomain), "UserPrincipal.FindByIdentity()"))
			{
				if (identity == null)
				{
					throw new NotFoundException($"Could not find user \"{userNameWithDomain}\".");
				}

				var result = new UserData(new UserIdentity(identity.Sid.Value));

				if (request.UserInfo.Usage != RequestPartUsage.None)
				{
					result.UserInfo = new UserInfo(result.Identity, identity.Name ?? identity.Sid.Value);
				}

				if (request.Memberships.Usage != RequestPartUsage.None)
				{
					// Memberships come from the configured domain controller only when that option
					// is set and the context is not machine-local; in that case an empty
					// controller name fails with ArgumentException. Otherwise the generic search
					// runs, and an unreachable directory server becomes an ApplicationException
					// naming the connector.
					if (this.CustomConfiguration.SearchFromSpecificDomainController && this.PrincipalContext.ContextType != ContextType.Machine)
					{
						if (string.IsNullOrEmpty(this.CustomConfiguration.DomainController))
						{
							throw new ArgumentException("Domain controller needs to be specified.");
						}
						try
						{
							result.Memberships = GroupSearcher.GetGroupsOfUserFromDomainController(this.ConnectorDiagnostics, identity, true, this.ConfigurationAndDeclaration.CustomConfiguration.DomainController);
						}
						catch (Exception ex)
						{
							ConnectorDiagnostics.ReportText($"Getting groups failed, reason: {ex.Message}\n{ex.StackTrace}");
							throw;
						}
					}
					else
					{
						bool globalCatalogReplication = this.Declaration.AssociationOptions.GroupReplication;
						try
						{
							result.Memberships = GroupSearcher.GetGroupsOfUserGeneric(this.ConnectorDiagnostics, identity, globalCatalogReplication, this.LocationSettings.IsLocalShare());
						}
						catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryServerDownException ex)
						{
							// The directory server did not respond.
							this.ConnectorDiagnostics.ReportText($"Getting groups failed due to a server being down, details: {ex.Message}\n{ex.StackTrace}");
							throw new ApplicationException(string.Format(ErrorStrings.ServerIsNotOperational, this.ConfigurationAndDeclaration.DisplayName), innerException: ex);
						}
						catch (Exception ex)
						{
							this.ConnectorDiagnostics.ReportText($"Getting groups failed, reason: {ex.Message}\n{ex.StackTrace}");
							throw;
						}
					}
				}
				return result;
			}
		}

		/// <summary>
		/// With network-credential logon, a known controller gives a domain context and no
		/// controller gives the machine context. In any other logon mode, the current identity's
		/// context type decides: a domain user with a known controller gets a domain context, and
		/// everyone else gets the machine context.
		/// </summary>
		private PrincipalContext GetPrincipalContext()
		{
			this.ConnectorDiagnostics.ReportText("Getting principal context.");

			// Prefer the configured domain controller and fall back to the one of the environment.
			string domainController = this.CustomConfiguration.DomainController;
			if (string.IsNullOrEmpty(domainController))
			{
				domainController = Win32.GetDcName();
			}

			bool havePromisingDomainController = !string.IsNullOrEmpty(domainController);

			if (this.LocationSettings.LogonMode == LogonMode.NetworkCredentials)
			{
				if (havePromisingDomainController)
				{
					return new PrincipalContext(ContextType.Domain, name: domainController);
				}

				// * The machine is the most reliable context type available.
				return new PrincipalContext(ContextType.Machine);
			}

			// UserPrincipal.Current reads the thread's current Windows identity, which is the
			// impersonated user when this runs inside UserIdentityScope.
			bool isDomainUser = UserPrincipal.Current.Context.ContextType != ContextType.Machine;

			if (isDomainUser && havePromisingDomainController)
			{
				// The current logged-in user is a domain user.
				return new PrincipalContext(ContextType.Domain, name: domainController);
			}
			else
			{
				// * The machine is the most reliable context type available.
				return new PrincipalContext(ContextType.Machine);
			}
		}

		/// <summary>
		/// Resolves each user id through the principal context to fill the association username,
		/// falling back to the id when no principal is found. No other part of the request is
		/// filled.
		/// </summary>
		public IEnumerable<UserDataResponse> GetUserData(IReadOnlyList<UserIdentity> users, UserDataRequest request)
		{
			var responses = new List<UserDataResponse>();

			this.UserIdentityScope(() => {
				foreach (var identity in users)
				{
					var data = new UserData(identity);

					if (request.AssociationProperties.Usage != RequestPartUsage.None)
					{
						data.AssociationProperties = new SubjectAssociationPropertyCollection();

						using (UserPrincipal principal = UserPrincipal.FindByIdentity(this.PrincipalContext, identity.Id))
						{
							data.AssociationProperties.Username = principal?.Name ?? identity.Id;
						}
					}

					responses.Add(new UserDataResponse(new UserIdentity(identity.Id), data));
				}
			});
			return responses;
		}

		/// <summary>
		/// Merges two sources: machine groups for a local share, then the domain groups whose
		/// identity id is not already present. Errors from either source are collected rather than
		/// thrown, except cancellation, and written as one warning to the Windows event log.
		/// </summary>
		public IEnumerable<UserGroupData> GetAllUserGroupData(UserGroupDataRequest request)
		{
			var userGroupData = new List<UserGroupData>();
			this.UserIdentityScope(() => {
				List<string> errorMessages = new List<string>();
				var cancellationToken = this.StopToken;
				try
				{
					if (this.LocationSettings.IsLocalShare())
					{
						// Fetch special groups - explicitly from the machine.
						PrincipalContext principalContext = ActionWithRetry.WithRetry(this.ConnectorDiagnostics, () => GetMachinePrincipalForLocalShare(), "GetMachinePrincipal()");

						// Principal context is IDisposable and not a static class. It needs to be disposed.
						try
						{
							userGroupData.AddRange(GroupSearcher.GetGroupsFromPrincipal(principalContext, errorMessages, cancellationToken));
						}
						finally
						{
							if (principalContext != null)
								principalContext.Dispose();
						}
					}
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception ex)
				{
					errorMessages.Add(string.Format(ErrorStrings.ErrorInObtainingMachineGroups, new object[] { ex.Message, ex.StackTrace }));
				}

				cancellationToken.ThrowIfCancellationRequested();

				try
				{
					// Adding only groups missing from the machine groups above.
					if (this.PrincipalContext.ContextType == ContextType.Domain)
					{
						// ToDictionary throws if two machine groups share an id; the catch below
						// then logs it as a domain-group error.
						var existingGroupKeys = userGroupData.ToDictionary(group => group.UserGroupInfo.Identity.Id);
						var newGroups = GroupSearcher.GetGroupsFromPrincipal(this.PrincipalContext, errorMessages, cancellationToken).Where(domainGroup => !existingGroupKeys.ContainsKey(domainGroup.UserGroupInfo.Identity.Id));
						userGroupData.AddRange(newGroups);
					}
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception ex)
				{
					errorMessages.Add(string.Format(ErrorStrings.ErrorInObtainingDomainGroups, new object[] { ex.Message, ex.StackTrace }));
				}

				if (errorMessages.Count > 0)
				{
					string eventlogSource = this.Declaration.DisplayName;
					string message = string.Join("\n\n", errorMessages);
					int eventlogMaxErrorLength = 30000;
					// Trimming walks back from the newest message, summing lengths until the sum
					// exceeds the limit, and then keeps only the messages after the one that
					// crossed it. Example: with three messages of 20000 characters each, the sum
					// is 20000 at index 2 and 40000 at index 1, so only the last message is kept.
					// If the separators alone pushed the total over, every message is kept.
					if (message.Length > eventlogMaxErrorLength)
					{
						// Keep a reasonable length in order to see the last entries.
						int currentLength = 0;
						int keepMessages;
						for (keepMessages = errorMessages.Count - 1; keepMessages >= 0; keepMessages--)
						{
							currentLength += errorMessages[keepMessages].Length;
							if (currentLength > eventlogMaxErrorLength)
							{
								break;
							}
						}

						int skipMessages = keepMessages + 1;
						message = $"Limited error message content due to exceeding the max log message size!\n\n{string.Join("\n\n", errorMessages.ToArray(), skipMessages, errorMessages.Count - skipMessages)}";

					}
					// The event log source is fixed in this call, and the message names the
					// connector by its display name.
					System.Diagnostics.EventLog.WriteEntry("M-Files", string.Format(ErrorStrings.ErrorsObtainingUserGroups, new object[] { eventlogSource, message }), System.Diagnostics.EventLogEntryType.Warning);
				}
			});

			return userGroupData;
		}

		/// <summary>
		/// Building a machine context is allowed only for local shares.
		/// </summary>
		private PrincipalContext GetMachinePrincipalForLocalShare()
		{
			if (!this.LocationSettings.IsLocalShare())
			{
				throw new InvalidOperationException();
			}

			return new PrincipalContext(ContextType.Machine, null);
		}

		/// <summary>
		/// Runs without impersonation and translates each group SID to an account name through
		/// Windows; a SID that cannot be mapped keeps the SID as its name.
		/// </summary>
		public IEnumerable<UserGroupDataResponse> GetUserGroupData(IReadOnlyList<UserGroupIdentity> groups, UserGroupDataRequest request)
		{
			var result = new List<UserGroupDataResponse>();
			foreach (var group in groups)
			{
				var data = new UserGroupData(group);
				if (request.AssociationProperties.Usage != RequestPartUsage.None)
				{
					data.AssociationProperties = new SubjectAssociationPropertyCollection();
					try
					{
						NTAccount name = new SecurityIdentifier(group.Id).Translate(typeof(NTAccount)) as NTAccount;
						data.AssociationProperties.GroupName = name?.Value ?? group.Id;
					}
					catch (IdentityNotMappedException)
					{
						data.AssociationProperties.GroupName = group.Id;
					}
				}
				result.Add(new UserGroupDataResponse(new UserGroupIdentity(group.Id), data));
			}
			return result;
		}

		/// <summary>
		/// Releases the token holder and the cached context. An error while disposing the context
		/// is swallowed so that it does not escape Dispose.
		/// </summary>
		public void Dispose()
		{
			this.UserCredentials?.Dispose();
			try { this.principalContext?.Dispose(); } catch (Exception) { }
		}

		/// <summary>
		/// Enumerates the directory once and stops early only when both limits are positive and
		/// both have been reached. A limit of zero or less means no limit for that kind. Example:
		/// with MaxFolderResultsCount 2 and MaxObjectResultsCount 0, every child is visited, the
		/// first two folders are added and every file is added.
		/// </summary>
		private FolderContents GetFolderContents(FolderContentsRequest folderContentsRequest, ObjectVersionDataRequest objectDataRequest, FolderDataRequest folderDataRequest, FolderItem requestedFolder)
		{
			var dirInfo = requestedFolder.AsDirectory();
			var children = dirInfo.EnumerateFileSystemInfos();
			var folderContents = new FolderContents();
			var commonLocationData = new Dictionary<FolderIdentity, Location>();
			if (objectDataRequest.Location.Usage != RequestPartUsage.None)
			{
				// The requested folder's Location is cached for its children, since it is the
				// parent of every one of them.
				var folderID = requestedFolder.GetFolderIdentity();
				commonLocationData.Add(folderID, GetFolderAsLocation(folderID));
			}
			foreach (var child in children)
			{
				this.StopToken.ThrowIfCancellationRequested();
				if (folderContents.Folders.Count >= folderContentsRequest.MaxFolderResultsCount && folderContentsRequest.MaxFolderResultsCount > 0 &&
					folderContents.Objects.Count >= folderContentsRequest.MaxObjectResultsCount && folderContentsRequest.MaxObjectResultsCount > 0)
					break;

				if ((child.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
				{
					if (folderContents.Folders.Count < folderContentsRequest.MaxFolderResultsCount || folderContentsRequest.MaxFolderResultsCount <= 0)
					{
						var directory = (NativeDirectoryInfo)child;
						folderContents.TryAddFolder(directory, folderDataRequest, this, commonLocationData);
					}
				}
				else
				{
					if (folderContents.Objects.Count < folderContentsRequest.MaxObjectResultsCount || folderContentsRequest.MaxObjectResultsCount <= 0)
					{
						var file = (NativeFileInfo)child;
						folderContents.TryAddFile(file, objectDataRequest, this, commonLocationData);
					}
				}
			}
			return folderContents;
		}
	}
}
