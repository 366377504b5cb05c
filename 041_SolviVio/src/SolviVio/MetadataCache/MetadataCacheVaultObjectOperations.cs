/*
 * Wraps a vault's ObjectOperations so that subclasses can override single object operations and
 * inherit pass-through behaviour for the rest. Initialize stores the vault, that vault's
 * ObjectOperations and an IMetadataStructureCache. The other members hand their arguments
 * unchanged to the stored ObjectOperations and return its result. GUID-to-ObjID lookup is the
 * exception: the metadata structure cache answers it instead. Initialize must run before any other
 * member, because the fields stay null until then. Fetching versions and properties of several
 * objects has one extra path: when the batch call fails with a COM error carrying a particular
 * HRESULT, the error is logged and the objects are fetched one at a time.
 */
using SolviVio.Common;
using MFilesAPI;
using System;
using System.Runtime.InteropServices;

namespace SolviVio.MetadataCache
{
	/// <summary>
	/// A class simplifying the implementation of <see cref="MFilesAPI.VaultObjectOperations"/>.
	/// </summary>
	public abstract class MetadataCacheVaultObjectOperations
		: MFilesAPI.VaultObjectOperations
	{
		#region Internal members

		/// <summary>
		/// Only GetObjIDByGUID uses this field, passing it to the cache lookup. Every other
		/// operation goes through vaultObjectOperations.
		/// </summary>
		private MFilesAPI.Vault vault;
		/// <summary>
		/// Read once from vault.ObjectOperations in Initialize and reused by every forwarding
		/// member. It is null until Initialize runs, so calling any operation earlier raises a
		/// NullReferenceException.
		/// </summary>
		private VaultObjectOperations vaultObjectOperations;
		/// <summary>
		/// The cache that answers GUID lookups in place of the vault. It is assigned in Initialize
		/// together with the vault.
		/// </summary>
		private IMetadataStructureCache metadataStructureCache;

		#endregion Internal members

		#region M-FilesAPI.VaultObjectOperations implementation

		/// <summary>
		/// Initializes the operations class.
		/// </summary>
		/// <param name="vault">The vault to use for operations.</param>
		/// <param name="metadataStructureCache">The cache used to perform the operations.</param>
		public virtual void Initialize( MFilesAPI.Vault vault, IMetadataStructureCache metadataStructureCache)
		{
			// Both arguments are checked before any field is assigned. If the call fails, an
			// earlier initialization stays intact instead of being half replaced.
			if( null == vault )
				throw new System.ArgumentNullException( "vault" );
			if( null == metadataStructureCache )
				throw new System.ArgumentNullException( "metadataStructureCache" );

			// A second call to Initialize replaces all three fields, so later operations use the
			// new vault and cache. An override of this virtual method has to call the base
			// version, or the forwarding members keep null fields.
			this.vault = vault;
			// The ObjectOperations reference is taken once here. Later calls do not read
			// vault.ObjectOperations again, even if the vault starts returning a different object.
			this.vaultObjectOperations = vault.ObjectOperations;
			this.metadataStructureCache = metadataStructureCache;
		}

		/// <inheritdoc />
		public virtual ObjectVersionAndProperties AddFavorite( ObjID objID )
		{
			// The vault's result is returned directly. No state is kept here, so favourites are
			// tracked only by the vault.
			return vaultObjectOperations.AddFavorite( objID );
		}

		/// <inheritdoc />
		public virtual ObjectVersionAndPropertiesOfMultipleObjects AddFavorites( ObjIDs objIDs )
		{
			// The batch form takes an ObjIDs collection and returns the multi-object result type
			// instead of a single ObjectVersionAndProperties.
			return vaultObjectOperations.AddFavorites( objIDs );
		}

		/// <inheritdoc />
		public virtual ObjectVersion ChangePermissionsToACL( ObjVer objVer, AccessControlList accessControlList, bool changeAllVersions )
		{
			// changeAllVersions is passed as given. No permission check happens here before the
			// vault's call.
			return vaultObjectOperations.ChangePermissionsToACL( objVer, accessControlList, changeAllVersions );
		}

		/// <inheritdoc />
		public virtual ObjectVersion ChangePermissionsToNamedACL( ObjVer objVer, int namedACL, bool changeAllVersions )
		{
			// namedACL is a plain int and reaches the vault's call without any validation here.
			return vaultObjectOperations.ChangePermissionsToNamedACL( objVer, namedACL, changeAllVersions );
		}

		/// <inheritdoc />
		public virtual ObjectVersion CheckIn( ObjVer objVer )
		{
			// No local record of checked-out objects exists, so check-in and check-out bookkeeping
			// stays entirely with the vault.
			return vaultObjectOperations.CheckIn( objVer );
		}

		/// <inheritdoc />
		public virtual ObjectVersions CheckInMultipleObjects( ObjVers objVers )
		{
			return vaultObjectOperations.CheckInMultipleObjects( objVers );
		}

		/// <inheritdoc />
		public virtual ObjectVersion CheckOut( ObjID objID )
		{
			// The returned ObjectVersion comes straight from the vault's call. Nothing here
			// remembers that the object is checked out.
			return vaultObjectOperations.CheckOut( objID );
		}

		/// <inheritdoc />
		public virtual ObjectVersions CheckOutMultipleObjects( ObjIDs objIDs )
		{
			return vaultObjectOperations.CheckOutMultipleObjects( objIDs );
		}

		/// <inheritdoc />
		public virtual ObjectVersionAndProperties CreateNewAssignment( string assignmentName, string assignmentDescription, TypedValue assignedToUser, TypedValue deadline = null, AccessControlList accessControlList = null )
		{
			// When the caller omits deadline and accessControlList, they default to null and reach
			// the vault's call as null.
			return vaultObjectOperations.CreateNewAssignment( assignmentName, assignmentDescription, assignedToUser, deadline, accessControlList );
		}

		/// <inheritdoc />
		public virtual ObjectVersionAndProperties CreateNewEmptySingleFileDocument( PropertyValues propertyValues, string title, string extension, AccessControlList accessControlList = null )
		{
			return vaultObjectOperations.CreateNewEmptySingleFileDocument( propertyValues, title, extension, accessControlList );
		}

		/// <inheritdoc />
		public virtual ObjectVersionAndProperties CreateNewObject( int objectType, PropertyValues propertyValues, SourceObjectFiles sourceObjectFiles = null, AccessControlList accessControlList = null )
		{
			// sourceObjectFiles and accessControlList default to null, so a call with only a type
			// and properties forwards two nulls.
			return vaultObjectOperations.CreateNewObject( objectType, propertyValues, sourceObjectFiles, accessControlList );
		}

		/// <inheritdoc />
		public virtual ObjectVersionAndProperties CreateNewObjectEx( int objectType, PropertyValues properties, SourceObjectFiles sourceFiles, bool SFD, bool checkIn, AccessControlList accessControlList = null )
		{
			// SFD and checkIn are passed through as given. This wrapper adds no checks on how they
			// combine with sourceFiles.
			return vaultObjectOperations.CreateNewObjectEx( objectType, properties, sourceFiles, SFD, checkIn, accessControlList );
		}

		/// <inheritdoc />
		public virtual int CreateNewObjectExQuick( int objectType, PropertyValues properties, SourceObjectFiles sourceFiles, bool SFD, bool checkIn, AccessControlList accessControlList = null )
		{
			// The Quick variants return the int produced by the vault's call, not an
			// ObjectVersionAndProperties.
			return vaultObjectOperations.CreateNewObjectExQuick( objectType, properties, sourceFiles, SFD, checkIn, accessControlList );
		}

		/// <inheritdoc />
		public virtual ObjectVersionAndProperties CreateNewSFDObject( int objectType, PropertyValues properties, SourceObjectFile sourceFile, bool checkIn, AccessControlList accessControlList = null )
		{
			// This variant takes a single SourceObjectFile instead of a collection, and has no SFD
			// flag.
			return vaultObjectOperations.CreateNewSFDObject( objectType, properties, sourceFile, checkIn, accessControlList );
		}

		/// <inheritdoc />
		public virtual int CreateNewSFDObjectQuick( int objectType, PropertyValues properties, SourceObjectFile sourceFile, bool checkIn, AccessControlList accessControlList = null )
		{
			return vaultObjectOperations.CreateNewSFDObjectQuick( objectType, properties, sourceFile, checkIn, accessControlList );
		}

		/// <inheritdoc />
		public virtual void DelayedCheckIn( ObjVer objVer )
		{
			// This method returns nothing and changes no local state.
			vaultObjectOperations.DelayedCheckIn( objVer );
		}

		/// <inheritdoc />
		public virtual void DestroyObject( ObjID objID, bool destroyAllVersions, int objectVersion )
		{
			// destroyAllVersions and objectVersion are forwarded together exactly as received.
			vaultObjectOperations.DestroyObject( objID, destroyAllVersions, objectVersion );
		}

		/// <inheritdoc />
		public virtual void DestroyObjects( ObjIDs objIDs )
		{
			// The batch destroy takes only ObjIDs, so it has no per-object version or all-versions
			// choice.
			vaultObjectOperations.DestroyObjects( objIDs );
		}

		/// <inheritdoc />
		public virtual ObjectVersion ForceUndoCheckout( ObjVer objVer )
		{
			// ForceUndoCheckout and UndoCheckout reach different calls on the vault. This wrapper
			// does not choose between them.
			return vaultObjectOperations.ForceUndoCheckout( objVer );
		}

		/// <inheritdoc />
		public virtual ObjectVersions GetCollectionMembers( ObjVer objVer )
		{
			return vaultObjectOperations.GetCollectionMembers( objVer );
		}

		/// <inheritdoc />
		public virtual ObjectVersions GetHistory( ObjID objID )
		{
			// GetHistory and GetHistoryEx further down both forward directly. Neither is routed
			// through the cache.
			return vaultObjectOperations.GetHistory( objID );
		}

		/// <inheritdoc />
		public virtual ObjectVersionAndProperties GetLatestObjectVersionAndProperties( ObjID objID, bool allowCheckedOut, bool updateFromServer = false )
		{
			// updateFromServer defaults to false, so callers that leave it out pass false to the
			// vault's call.
			return vaultObjectOperations.GetLatestObjectVersionAndProperties( objID, allowCheckedOut, updateFromServer );
		}

		/// <inheritdoc />
		public virtual ObjVer GetLatestObjVer( ObjID objID, bool allowCheckedOut, bool updateFromServer = false )
		{
			// This uses the same default for updateFromServer as
			// GetLatestObjectVersionAndProperties. The batch fallback below calls this method
			// directly on the vault's operations, not through this virtual member.
			return vaultObjectOperations.GetLatestObjVer( objID, allowCheckedOut, updateFromServer );
		}

		/// <inheritdoc />
		public virtual ObjVer GetLatestObjVerEx( ObjID objID, bool allowCheckedOut, bool updateFromServer = false, bool notifyViews = false )
		{
			// notifyViews also defaults to false and is forwarded together with the other flags.
			return vaultObjectOperations.GetLatestObjVerEx( objID, allowCheckedOut, updateFromServer, notifyViews );
		}

		/// <inheritdoc />
		public virtual string GetMFilesURLForObject( ObjID objID, int targetVersion, bool specificVersion, MFilesURLType urlType = MFilesURLType.MFURLType_Default )
		{
			// urlType defaults to MFURLType_Default and is passed through unchanged.
			return vaultObjectOperations.GetMFilesURLForObject( objID, targetVersion, specificVersion, urlType );
		}

		/// <inheritdoc />
		public virtual string GetMFilesURLForObjectOrFile( ObjID objID, int targetVersion = -1, bool specificVersion = false, int file = -1, MFilesURLType urlType = MFilesURLType.MFURLType_Default )
		{
			// When omitted, targetVersion and file default to -1 and reach the vault's call as -1.
			// specificVersion defaults to false.
			return vaultObjectOperations.GetMFilesURLForObjectOrFile( objID, targetVersion, specificVersion, file, urlType );
		}

		/// <inheritdoc />
		public virtual string GetObjectGUID( ObjID objID )
		{
			// Reading a GUID goes to the vault's operations, while the reverse lookup in
			// GetObjIDByGUID goes to the cache. The two directions can therefore draw on different
			// sources.
			return vaultObjectOperations.GetObjectGUID( objID );
		}

		/// <inheritdoc />
		public virtual ObjectVersion GetObjectInfo( ObjVer objVer, bool latestVersion, bool updateFromServer = false )
		{
			// latestVersion and updateFromServer are forwarded as given. GetObjectInfoEx adds only
			// notifyViews.
			return vaultObjectOperations.GetObjectInfo( objVer, latestVersion, updateFromServer );
		}

		/// <inheritdoc />
		public virtual ObjectVersion GetObjectInfoEx( ObjVer objVer, bool latestVersion, bool updateFromServer = false, bool notifyViews = false )
		{
			return vaultObjectOperations.GetObjectInfoEx( objVer, latestVersion, updateFromServer, notifyViews );
		}

		/// <inheritdoc />
		public virtual Strings GetObjectLocationsInView( int view, MFLatestSpecificBehavior latestSpecificBehavior, ObjVer objectVersion )
		{
			return vaultObjectOperations.GetObjectLocationsInView( view, latestSpecificBehavior, objectVersion );
		}

		/// <inheritdoc />
		public virtual ObjectVersionPermissions GetObjectPermissions( ObjVer objVer )
		{
			return vaultObjectOperations.GetObjectPermissions( objVer );
		}

		/// <inheritdoc />
		public virtual ObjectVersionAndProperties GetObjectVersionAndProperties( ObjVer objVer, bool updateFromServer = false )
		{
			// The fallback below calls this method directly on the vault's operations, once per
			// object, not through this virtual member.
			return vaultObjectOperations.GetObjectVersionAndProperties( objVer, updateFromServer );
		}

		/// <inheritdoc />
		public virtual ObjID GetObjIDByGUID( string objectGUID )
		{
			// This lookup never reaches vaultObjectOperations. The GUID and the vault stored in
			// Initialize go to the metadata structure cache, so the result depends on what that
			// cache holds.
			return metadataStructureCache.GetObjIDByGuid( this.vault, objectGUID );
		}

		/// <inheritdoc />
		public virtual ObjID GetObjIDByOriginalObjID( string originalVaultGUID, ObjID originalObjID )
		{
			// Unlike the GUID lookup above, resolving by original vault GUID and ObjID goes
			// straight to the vault's operations.
			return vaultObjectOperations.GetObjIDByOriginalObjID( originalVaultGUID, originalObjID );
		}

		/// <inheritdoc />
		public virtual ObjectVersions GetRelationships( ObjVer objVer, MFRelationshipsMode mode )
		{
			return vaultObjectOperations.GetRelationships( objVer, mode );
		}

		/// <inheritdoc />
		public virtual byte[] GetThumbnailAsBytes( ObjVer objVer, FileVer fileVer, int width, int height, bool getFileIconThumbnailIfRealThumbnailNotAvailable )
		{
			// The byte array from the vault's call is returned as received. Width and height are
			// not checked here.
			return vaultObjectOperations.GetThumbnailAsBytes( objVer, fileVer, width, height, getFileIconThumbnailIfRealThumbnailNotAvailable );
		}

		/// <inheritdoc />
		public virtual bool IsCheckedOut( ObjID objID, bool updateFromServer = false )
		{
			// IsCheckedOut and IsObjectCheckedOut further down forward to separate calls on the
			// vault, each with updateFromServer defaulting to false.
			return vaultObjectOperations.IsCheckedOut( objID, updateFromServer );
		}

		/// <inheritdoc />
		public virtual bool IsSingleFileObject( ObjVer objVer )
		{
			return vaultObjectOperations.IsSingleFileObject( objVer );
		}

		/// <inheritdoc />
		public virtual ObjectVersionAndProperties NotifyObjectAccess( ObjID objID )
		{
			return vaultObjectOperations.NotifyObjectAccess( objID );
		}

		/// <inheritdoc />
		public virtual bool ProposeCheckOutForFile( IntPtr parentWindow, ObjectVersionFile objVersionFile, bool canCancel )
		{
			// The window handle and canCancel are passed through untouched. The vault's call
			// produces the boolean result.
			return vaultObjectOperations.ProposeCheckOutForFile( parentWindow, objVersionFile, canCancel );
		}

		/// <inheritdoc />
		public virtual void RejectCheckInReminder( ObjVer objVer )
		{
			vaultObjectOperations.RejectCheckInReminder( objVer );
		}

		/// <inheritdoc />
		public virtual ObjectVersionAndProperties RemoveFavorite( ObjID objID )
		{
			return vaultObjectOperations.RemoveFavorite( objID );
		}

		/// <inheritdoc />
		public virtual ObjectVersionAndPropertiesOfMultipleObjects RemoveFavorites( ObjIDs objIDs )
		{
			return vaultObjectOperations.RemoveFavorites( objIDs );
		}

		/// <inheritdoc />
		public virtual ObjectVersion RemoveObject( ObjID objID )
		{
			// RemoveObject and DeleteObject further down forward to separate calls on the vault.
			// Neither goes through the other.
			return vaultObjectOperations.RemoveObject( objID );
		}

		/// <inheritdoc />
		public virtual ObjectVersions ResolveConflict( ObjID participantObjID, bool keepThis )
		{
			return vaultObjectOperations.ResolveConflict( participantObjID, keepThis );
		}

		/// <inheritdoc />
		public virtual ObjectVersion Rollback( ObjID objID, int rollbackToVersion )
		{
			// rollbackToVersion is a plain int here. RollbackEx below takes an ObjVerVersion
			// instead.
			return vaultObjectOperations.Rollback( objID, rollbackToVersion );
		}

		/// <inheritdoc />
		public virtual void SetObjectGUID( ObjID objID, string objectGUID )
		{
			// This writes only through the vault's operations. Nothing here touches the metadata
			// structure cache that GetObjIDByGUID reads.
			vaultObjectOperations.SetObjectGUID( objID, objectGUID );
		}

		/// <inheritdoc />
		public virtual void SetOfflineAvailability( ObjID objID, bool availableInOfflineMode )
		{
			// GetOfflineAvailability and GetOfflineObjIDs below read the same setting through the
			// vault's operations.
			vaultObjectOperations.SetOfflineAvailability( objID, availableInOfflineMode );
		}

		/// <inheritdoc />
		public virtual void SetSingleFileObject( ObjVer objVer, bool singleFile )
		{
			vaultObjectOperations.SetSingleFileObject( objVer, singleFile );
		}

		/// <inheritdoc />
		public virtual ObjectWindowResult ShowBasicEditObjectWindow( IntPtr parentWindow, ObjVer objVer )
		{
			// The dialog members do no window work themselves. They forward the parent window
			// handle, and the vault's call returns the result.
			return vaultObjectOperations.ShowBasicEditObjectWindow( parentWindow, objVer );
		}

		/// <inheritdoc />
		public virtual ObjectWindowResult ShowBasicNewObjectWindow( IntPtr parentWindow, ObjType objectType )
		{
			return vaultObjectOperations.ShowBasicNewObjectWindow( parentWindow, objectType );
		}

		/// <inheritdoc />
		public virtual ObjectVersion ShowCheckInReminder( IntPtr parentWindow, ObjVer objVer, bool asynchronous )
		{
			// asynchronous is passed through as given. This wrapper does not wait for or track the
			// reminder.
			return vaultObjectOperations.ShowCheckInReminder( parentWindow, objVer, asynchronous );
		}

		/// <inheritdoc />
		public virtual bool ShowCheckInReminderDialogModal( IntPtr parentWindow, ObjVer objVer, bool applyEnvironmentConditions )
		{
			return vaultObjectOperations.ShowCheckInReminderDialogModal( parentWindow, objVer, applyEnvironmentConditions );
		}

		/// <inheritdoc />
		public virtual ObjectVersion ShowCheckoutPrompt( IntPtr parentWindow, string message, ObjID objID, bool showCancel, bool autoRejectConsequentPrompts = false )
		{
			// autoRejectConsequentPrompts defaults to false when omitted.
			return vaultObjectOperations.ShowCheckoutPrompt( parentWindow, message, objID, showCancel, autoRejectConsequentPrompts );
		}

		/// <inheritdoc />
		public virtual void ShowCollectionMembersDialog( IntPtr parentWindow, ObjVer objectVersion, bool modeless = false )
		{
			// modeless defaults to false here and is forwarded unchanged.
			vaultObjectOperations.ShowCollectionMembersDialog( parentWindow, objectVersion, modeless );
		}

		/// <inheritdoc />
		public virtual void ShowCommentsDialogModal( IntPtr parentWindow, ObjID objectID )
		{
			vaultObjectOperations.ShowCommentsDialogModal( parentWindow, objectID );
		}

		/// <inheritdoc />
		public virtual ObjectWindowResult ShowEditObjectWindow( IntPtr parentWindow, MFObjectWindowMode mode, ObjVer objVer )
		{
			return vaultObjectOperations.ShowEditObjectWindow( parentWindow, mode, objVer );
		}

		/// <inheritdoc />
		public virtual void ShowHistoryDialogModal( IntPtr parentWindow, ObjID objectID )
		{
			vaultObjectOperations.ShowHistoryDialogModal( parentWindow, objectID );
		}

		/// <inheritdoc />
		public virtual ObjectWindowResult ShowNewObjectWindow( IntPtr parentWindow, MFObjectWindowMode mode, ObjectCreationInfo objectCreationInfo )
		{
			return vaultObjectOperations.ShowNewObjectWindow( parentWindow, mode, objectCreationInfo );
		}

		/// <inheritdoc />
		public virtual ObjectWindowResult ShowPrefilledNewObjectWindow( IntPtr parentWindow, MFObjectWindowMode mode, ObjectCreationInfo objectCreationInfo, PropertyValues prefilledPropertyValues = null, AccessControlList accessControlList = null )
		{
			// prefilledPropertyValues and accessControlList default to null and are forwarded as
			// null when omitted.
			return vaultObjectOperations.ShowPrefilledNewObjectWindow( parentWindow, mode, objectCreationInfo, prefilledPropertyValues, accessControlList );
		}

		/// <inheritdoc />
		public virtual void ShowRelatedObjects( IntPtr parentWindow, ObjID sourceObject, ObjectTypeTargetForBrowsing objectTypeTargetForBrowsing, string viewSelectionDialogInfoText = "" )
		{
			// viewSelectionDialogInfoText is forwarded with its default when the caller leaves it
			// out.
			vaultObjectOperations.ShowRelatedObjects( parentWindow, sourceObject, objectTypeTargetForBrowsing, viewSelectionDialogInfoText );
		}

		/// <inheritdoc />
		public virtual void ShowRelationshipsDialog( IntPtr parentWindow, ObjVer objectVersion, bool modeless = false )
		{
			vaultObjectOperations.ShowRelationshipsDialog( parentWindow, objectVersion, modeless );
		}

		/// <inheritdoc />
		public virtual ObjOrFileVer ShowSelectObjectHistoryDialogModal( IntPtr parentWindow, ObjID objectID, string windowTitle = "" )
		{
			// windowTitle is forwarded with its default when omitted. The selected ObjOrFileVer is
			// returned unchanged.
			return vaultObjectOperations.ShowSelectObjectHistoryDialogModal( parentWindow, objectID, windowTitle );
		}

		/// <inheritdoc />
		public virtual void ShowSubObjectsDialogModal( IntPtr parentWindow, ObjVer objectVersion )
		{
			vaultObjectOperations.ShowSubObjectsDialogModal( parentWindow, objectVersion );
		}

		/// <inheritdoc />
		public virtual ObjectVersion UndeleteObject( ObjID objID )
		{
			return vaultObjectOperations.UndeleteObject( objID );
		}

		/// <inheritdoc />
		public virtual ObjectVersion UndoCheckout( ObjVer objVer )
		{
			return vaultObjectOperations.UndoCheckout( objVer );
		}

		#endregion M-FilesAPI.VaultObjectOperations implementation

		#region Other MFilesAPI.VaultObjectOperations implementations missing

		/// <inheritdoc />
		public virtual ObjectVersionAndPropertiesOfMultipleObjects GetObjectVersionAndPropertiesOfMultipleObjects( ObjVers objvers, bool latestVersions, bool allowCheckedOut, bool allowMissingObjectVersions, bool updateFromServer = false )
		{
			// Attempt to use the real one first.
			try
			{
				// The batch call is tried first, with every argument unchanged. If it succeeds,
				// the per-object path below never runs.
				return vaultObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects( objvers, latestVersions, allowCheckedOut, allowMissingObjectVersions, updateFromServer );
			}
			// We only want E_FAIL.
			catch ( Exception ex )
			{
				// Only a COMException whose message contains the text "(0x80004005)" leads to the
				// per-object path. Any other exception, including a COM error with a different
				// code, reaches the rethrow with its original stack trace.
				if ( ex is COMException && ex.Message.IndexOf( "(0x80004005)" ) != -1 )
				{
					// The batch failure is logged before the per-object path starts, so it is
					// recorded even when the object-by-object retrieval then succeeds.
					SysUtils.ReportErrorToEventLog(ex);
					// Enumerate the items manually and create the data set. This is slower
					// but does not exhibit the problem as it uses more granular events.
					var objectData = ComInterfaceAutoImpl.GetInstanceOfCompletedType<VAFObjectVersionAndPropertiesOfMultipleObjects>();
					// Objects are fetched in the order of objvers, and each result is added with
					// index -1. Example: for three ObjVers where the second cannot be found and
					// allowMissingObjectVersions is true, the returned collection holds two
					// entries, one for the first ObjVer and one for the third.
					foreach ( ObjVer objVer in objvers )
					{
						try
						{
							// With latestVersions set, the version in each ObjVer is ignored. Only
							// its ObjID is used to look up the latest version, honouring
							// allowCheckedOut, and that version is then fetched, which takes two
							// calls per object.
							if ( latestVersions )
							{
								var latest = vaultObjectOperations.GetLatestObjVer( objVer.ObjID, allowCheckedOut, updateFromServer );
								objectData.Add( -1, vaultObjectOperations.GetObjectVersionAndProperties( latest, updateFromServer ) );
							}
							else
							{
								// Without latestVersions, the exact requested version is fetched,
								// and allowCheckedOut plays no part.
								objectData.Add( -1, vaultObjectOperations.GetObjectVersionAndProperties( objVer, updateFromServer ) );
							}
						}
						catch ( Exception e )
						{
							// An error is skipped only when missing versions are allowed and
							// MFUtils classifies it as not-found. Any other error propagates and
							// discards the partly built collection.
							if ( false == allowMissingObjectVersions || false == MFUtils.IsMFilesNotFoundError( e ) )
								throw;
						}
					}
					// The collection is returned through the interface type with an as-cast, which
					// yields null instead of throwing when the object does not implement that
					// interface.
					return objectData as ObjectVersionAndPropertiesOfMultipleObjects;
				}

				// Re-throw.
				throw;
			}
		}

		/// <summary>
		/// From here on, the members carry no documentation comments, but they forward in the same
		/// way, with arguments unchanged.
		/// </summary>
		public virtual void ShowChangeStateDialogModal( IntPtr ParentWindow, ObjID ObjectID )
		{
			vaultObjectOperations.ShowChangeStateDialogModal( ParentWindow, ObjectID );
		}

		/// <summary>
		/// This is the batch form of UndoCheckout and returns the vault's ObjectVersions as
		/// received.
		/// </summary>
		public virtual ObjectVersions UndoCheckoutMultipleObjects( ObjVers ObjVers )
		{
			return vaultObjectOperations.UndoCheckoutMultipleObjects( ObjVers );
		}

		public virtual bool IsObjectCheckedOut( ObjID objID, bool updateFromServer = false )
		{
			return vaultObjectOperations.IsObjectCheckedOut( objID, updateFromServer );
		}

		/// <summary>
		/// The vault's call decides the user and computer check. Nothing about the current user is
		/// computed here.
		/// </summary>
		public virtual bool IsObjectCheckedOutToThisUserOnThisComputer( ObjID objID, bool updateFromServer = false )
		{
			return vaultObjectOperations.IsObjectCheckedOutToThisUserOnThisComputer( objID, updateFromServer );
		}

		public virtual ObjectVersion DeleteObject( ObjID objID )
		{
			return vaultObjectOperations.DeleteObject( objID );
		}

		/// <summary>
		/// follow defaults to true, so FollowObject(objID) forwards true.
		/// </summary>
		public virtual void FollowObject( ObjID objID, bool follow = true )
		{
			vaultObjectOperations.FollowObject( objID, follow );
		}

		public virtual bool IsObjectFollowed( ObjID objID )
		{
			return vaultObjectOperations.IsObjectFollowed( objID );
		}

		/// <summary>
		/// The p-prefixed parameter names are local to this signature. The values reach the vault's
		/// call unchanged.
		/// </summary>
		public virtual bool MatchesSearchConditions( ObjVer pIObjVer, SearchConditions pISearchConditions )
		{
			return vaultObjectOperations.MatchesSearchConditions( pIObjVer, pISearchConditions );
		}

		/// <summary>
		/// The last two arguments default to null and are forwarded as null when omitted.
		/// </summary>
		public virtual bool MatchesSearchConditionsEx( ObjectVersion pIObjectVersion, SearchConditions pISearchConditions, PropertyValues pIPropertyValues = null, ObjectVersionAndPropertiesOfMultipleObjects pIObjectVersionAndPropertiesOfMultipleObjects = null )
		{
			return vaultObjectOperations.MatchesSearchConditionsEx( pIObjectVersion, pISearchConditions, pIPropertyValues, pIObjectVersionAndPropertiesOfMultipleObjects );
		}

		public virtual void SetExternalID( ObjID objID, string extID )
		{
			vaultObjectOperations.SetExternalID( objID, extID );
		}

		/// <summary>
		/// This takes an ObjVer where GetMFilesURLForObject takes an ObjID and a version number.
		/// </summary>
		public virtual string GetMFilesURLForObjectEx( ObjVer objVer, bool specificVersion, MFilesURLType URLType = MFilesURLType.MFURLType_Default )
		{
			return vaultObjectOperations.GetMFilesURLForObjectEx( objVer, specificVersion, URLType );
		}

		public virtual string GetMFilesURLForObjectOrFileEx( ObjVer objVer, FileVer fileVer, bool specificVersion = false, MFilesURLType URLType = MFilesURLType.MFURLType_Default )
		{
			return vaultObjectOperations.GetMFilesURLForObjectOrFileEx( objVer, fileVer, specificVersion, URLType );
		}

		/// <summary>
		/// The lookup value is handed over unchanged. updateFromServer defaults to false.
		/// </summary>
		public virtual ObjectVersion GetRelatedObjectInfo( Lookup lookup, bool updateFromServer = false )
		{
			return vaultObjectOperations.GetRelatedObjectInfo( lookup, updateFromServer );
		}

		/// <summary>
		/// searchInEachObjectType is forwarded as given, next to the same mode parameter that
		/// GetRelationships takes.
		/// </summary>
		public virtual ObjectVersions GetRelationshipsEx( ObjVer objVer, MFRelationshipsMode mode, bool searchInEachObjectType )
		{
			return vaultObjectOperations.GetRelationshipsEx( objVer, mode, searchInEachObjectType );
		}

		/// <summary>
		/// This is the ObjVerVersion counterpart of DestroyObject, which takes an int version.
		/// </summary>
		public virtual void DestroyObjectEx( ObjID objID, bool destroyAllVersions, ObjVerVersion objectVersion )
		{
			vaultObjectOperations.DestroyObjectEx( objID, destroyAllVersions, objectVersion );
		}

		public virtual ObjectVersion RollbackEx( ObjID objID, ObjVerVersion rollbackToVersion )
		{
			return vaultObjectOperations.RollbackEx( objID, rollbackToVersion );
		}

		public virtual bool GetOfflineAvailability( ObjID objID )
		{
			return vaultObjectOperations.GetOfflineAvailability( objID );
		}

		/// <summary>
		/// The ObjIDs collection from the vault's call is returned as received.
		/// </summary>
		public virtual ObjIDs GetOfflineObjIDs()
		{
			return vaultObjectOperations.GetOfflineObjIDs();
		}

		/// <summary>
		/// The request object is forwarded unchanged. The batch fallback above does not apply to
		/// this call.
		/// </summary>
		public virtual ObjectVersionDataResults GetObjectDataOfMultipleObjects( ObjVers objVers, ObjectVersionDataRequest objectDataRequest )
		{
			return vaultObjectOperations.GetObjectDataOfMultipleObjects( objVers, objectDataRequest );
		}

		/// <summary>
		/// retrievalMode reaches the vault's call unchanged.
		/// </summary>
		public virtual ObjectVersions GetHistoryEx( ObjID objId, MFHistoryRetrievalMode retrievalMode )
		{
			return vaultObjectOperations.GetHistoryEx( objId, retrievalMode );
		}

		public virtual void CompareWithPreviousVersion( IntPtr ParentWindow, ObjVer ObjVer )
		{
			vaultObjectOperations.CompareWithPreviousVersion( ParentWindow, ObjVer );
		}

		public virtual void CompareWithAnotherVersion( IntPtr ParentWindow, ObjVer ObjVer )
		{
			vaultObjectOperations.CompareWithAnotherVersion( ParentWindow, ObjVer );
		}

		/// <summary>
		/// FileTitleAndExtension is forwarded as given.
		/// </summary>
		public virtual void CompareWithAnotherDocument( IntPtr ParentWindow, ObjVer ObjVer, string FileTitleAndExtension )
		{
			vaultObjectOperations.CompareWithAnotherDocument( ParentWindow, ObjVer, FileTitleAndExtension );
		}

		/// <summary>
		/// This member and the ones after it are not virtual, so subclasses cannot override them.
		/// They forward directly to the vault's operations.
		/// </summary>
		public string GetShortObjectPath( ObjVer ObjVer )
		{
			return vaultObjectOperations.GetShortObjectPath( ObjVer );
		}

		/// <summary>
		/// The file title string is passed on together with the window handle and ObjVer.
		/// </summary>
		public void CompareWithPreviousVersionEx( IntPtr ParentWindow, ObjVer ObjVer, string FileTitleAndExtension )
		{
			vaultObjectOperations.CompareWithPreviousVersionEx( ParentWindow, ObjVer, FileTitleAndExtension );
		}

		public void CompareWithAnotherVersionEx( IntPtr ParentWindow, ObjVer ObjVer, string FileTitleAndExtension )
		{
			vaultObjectOperations.CompareWithAnotherVersionEx( ParentWindow, ObjVer, FileTitleAndExtension );
		}

		/// <summary>
		/// Both ObjVers are forwarded in the order received: base first, then conflict.
		/// </summary>
		public MFilesAPI.ObjectVersion CopyConflictObjectAsNewVersionToBaseObject( MFilesAPI.ObjVer BaseObjectObjVer, MFilesAPI.ObjVer ConflictObjectObjVer )
		{
			return vaultObjectOperations.CopyConflictObjectAsNewVersionToBaseObject( BaseObjectObjVer, ConflictObjectObjVer );
		}

		/// <summary>
		/// SpecificVersion defaults to false and URLType to MFURLType_Default.
		/// </summary>
		public string GetLinkURLForObjectOrFile( ObjOrFileVer ObjOrFileVer, bool SpecificVersion = false, MFilesURLType URLType = MFilesURLType.MFURLType_Default )
		{
			return vaultObjectOperations.GetLinkURLForObjectOrFile( ObjOrFileVer, SpecificVersion, URLType );
		}

		/// <summary>
		/// MaxWidth and MaxHeight are forwarded unchecked, and the bytes are returned as received.
		/// </summary>
		public byte[] GetThumbnailOfTypeAsBytes( ObjVer ObjVer, FileVer FileVer, MFThumbnailType ThumbnailType, int MaxWidth, int MaxHeight )
		{
			return vaultObjectOperations.GetThumbnailOfTypeAsBytes( ObjVer, FileVer, ThumbnailType, MaxWidth, MaxHeight );
		}

		/// <summary>
		/// The result comes from the vault's call. This wrapper computes no permissions itself.
		/// </summary>
		public EffectivePermissionsForUsers GetEffectivePermissions( ObjVer ObjVer )
		{
			return vaultObjectOperations.GetEffectivePermissions( ObjVer );
		}

		#endregion
	}
}
