// Stands in for the members of the document server's API (namespace MFilesAPI) that the framework's
// metadata cache wrappers hand on to the wrapped vault and operations without using themselves.
// The in-memory vault does not keep these features (thumbnails, display data, metadata sync, WOPI,
// signatures, ...): the members say so when called.
using System;

namespace MFilesAPI
{
	public partial class Vault
	{
		/// <summary>
		/// The throwing members fail before they read any argument. A null or out-of-range argument
		/// therefore gives NotSupportedException here, not the argument error the server API would
		/// raise.
		/// </summary>
		public virtual object Async => throw new NotSupportedException( "Vault.Async is not kept by the in-memory vault." );
		public virtual VaultAutomaticMetadataOperations AutomaticMetadataOperations => throw new NotSupportedException( "Vault.AutomaticMetadataOperations is not kept by the in-memory vault." );
		public virtual void ChangePassword( string oldPassword, string newPassword ) => throw new NotSupportedException( "Vault.ChangePassword is not kept by the in-memory vault." );
		public virtual VaultClientOperations ClientOperations => throw new NotSupportedException( "Vault.ClientOperations is not kept by the in-memory vault." );
		public virtual Vault CloneForParallelActivity(  ) => throw new NotSupportedException( "Vault.CloneForParallelActivity is not kept by the in-memory vault." );
		public virtual void CloneFrom( Vault vaultSource ) => throw new NotSupportedException( "Vault.CloneFrom is not kept by the in-memory vault." );
		public virtual VaultCloudManagementApiOperations CloudManagementApiOperations => throw new NotSupportedException( "Vault.CloudManagementApiOperations is not kept by the in-memory vault." );
		public virtual VaultCustomApplicationManagementOperations CustomApplicationManagementOperations => throw new NotSupportedException( "Vault.CustomApplicationManagementOperations is not kept by the in-memory vault." );
		public virtual VaultDataSetOperations DataSetOperations => throw new NotSupportedException( "Vault.DataSetOperations is not kept by the in-memory vault." );
		public virtual VaultDocumentComparisonOperations DocumentComparisonOperations => throw new NotSupportedException( "Vault.DocumentComparisonOperations is not kept by the in-memory vault." );
		// No licence is held here: every feature asked for is answered "not licensed".
		public virtual uint DoesLicenseHaveFeature( uint feature ) => 0;
		public virtual VaultElectronicSignatureOperations ElectronicSignatureOperations => throw new NotSupportedException( "Vault.ElectronicSignatureOperations is not kept by the in-memory vault." );
		public virtual bool EntityVersionChecksEnabled { get; set; }
		public virtual VaultEventLogOperations EventLogOperations => throw new NotSupportedException( "Vault.EventLogOperations is not kept by the in-memory vault." );
		public virtual VaultExtensionAuthenticationOperations ExtensionAuthenticationOperations => throw new NotSupportedException( "Vault.ExtensionAuthenticationOperations is not kept by the in-memory vault." );
		public virtual string GetAllTranslations(  ) => throw new NotSupportedException( "Vault.GetAllTranslations is not kept by the in-memory vault." );
		public virtual string GetMFilesURLForVaultRoot(  ) => throw new NotSupportedException( "Vault.GetMFilesURLForVaultRoot is not kept by the in-memory vault." );
		public virtual MetadataStructureAliases GetMetadataStructureItemIDsByAliases( MFMetadataStructureItem MetadataStructureItemType, bool bUnambiguousAliasesOnly ) => throw new NotSupportedException( "Vault.GetMetadataStructureItemIDsByAliases is not kept by the in-memory vault." );
		public virtual bool KeepAlive { get; set; }
		public virtual void LogOutSilent(  ) => throw new NotSupportedException( "Vault.LogOutSilent is not kept by the in-memory vault." );
		public virtual bool LogOutWithDialogs( IntPtr parentWindow ) => throw new NotSupportedException( "Vault.LogOutWithDialogs is not kept by the in-memory vault." );
		public virtual VaultManagementOperationsAccess ManagementOperationsAccess => throw new NotSupportedException( "Vault.ManagementOperationsAccess is not kept by the in-memory vault." );
		public virtual VaultNotificationOperations NotificationOperations => throw new NotSupportedException( "Vault.NotificationOperations is not kept by the in-memory vault." );
		public virtual void Restart(  ) => throw new NotSupportedException( "Vault.Restart is not kept by the in-memory vault." );
		public virtual VaultScheduledJobManagementOperations ScheduledJobManagementOperations => throw new NotSupportedException( "Vault.ScheduledJobManagementOperations is not kept by the in-memory vault." );
		public virtual VaultServerDataPushOperations ServerDataPushOperations => throw new NotSupportedException( "Vault.ServerDataPushOperations is not kept by the in-memory vault." );
		public virtual VaultSharedLinkOperations SharedLinkOperations => throw new NotSupportedException( "Vault.SharedLinkOperations is not kept by the in-memory vault." );
		public virtual void TestConnectionToServer(  ) => throw new NotSupportedException( "Vault.TestConnectionToServer is not kept by the in-memory vault." );
		public virtual void TestConnectionToVault(  ) => throw new NotSupportedException( "Vault.TestConnectionToVault is not kept by the in-memory vault." );
		public virtual void TestConnectionToVaultWithTimeout( int timeoutInMilliseconds ) => throw new NotSupportedException( "Vault.TestConnectionToVaultWithTimeout is not kept by the in-memory vault." );
		public virtual VaultTraditionalFolderOperations TraditionalFolderOperations => throw new NotSupportedException( "Vault.TraditionalFolderOperations is not kept by the in-memory vault." );
		public virtual VaultUserOperationsEx UserOperationsEx => throw new NotSupportedException( "Vault.UserOperationsEx is not kept by the in-memory vault." );
		public virtual Languages VaultLanguages => throw new NotSupportedException( "Vault.VaultLanguages is not kept by the in-memory vault." );
		public virtual VaultWOPIOperations VaultWOPIOperations => throw new NotSupportedException( "Vault.VaultWOPIOperations is not kept by the in-memory vault." );
	}

	public partial class VaultObjectOperations
	{
		public virtual ObjectVersionAndProperties AddFavorite( ObjID objID ) => throw new NotSupportedException( "VaultObjectOperations.AddFavorite is not kept by the in-memory vault." );
		public virtual ObjectVersionAndPropertiesOfMultipleObjects AddFavorites( ObjIDs objIDs ) => throw new NotSupportedException( "VaultObjectOperations.AddFavorites is not kept by the in-memory vault." );
		public virtual ObjectVersion ChangePermissionsToACL( ObjVer objVer, AccessControlList accessControlList, bool changeAllVersions ) => throw new NotSupportedException( "VaultObjectOperations.ChangePermissionsToACL is not kept by the in-memory vault." );
		public virtual ObjectVersions CheckInMultipleObjects( ObjVers objVers ) => throw new NotSupportedException( "VaultObjectOperations.CheckInMultipleObjects is not kept by the in-memory vault." );
		public virtual ObjectVersions CheckOutMultipleObjects( ObjIDs objIDs ) => throw new NotSupportedException( "VaultObjectOperations.CheckOutMultipleObjects is not kept by the in-memory vault." );
		public virtual void CompareWithAnotherDocument( IntPtr ParentWindow, ObjVer ObjVer, string FileTitleAndExtension ) => throw new NotSupportedException( "VaultObjectOperations.CompareWithAnotherDocument is not kept by the in-memory vault." );
		public virtual void CompareWithAnotherVersion( IntPtr ParentWindow, ObjVer ObjVer ) => throw new NotSupportedException( "VaultObjectOperations.CompareWithAnotherVersion is not kept by the in-memory vault." );
		public virtual void CompareWithAnotherVersionEx( IntPtr ParentWindow, ObjVer ObjVer, string FileTitleAndExtension ) => throw new NotSupportedException( "VaultObjectOperations.CompareWithAnotherVersionEx is not kept by the in-memory vault." );
		public virtual void CompareWithPreviousVersion( IntPtr ParentWindow, ObjVer ObjVer ) => throw new NotSupportedException( "VaultObjectOperations.CompareWithPreviousVersion is not kept by the in-memory vault." );
		public virtual void CompareWithPreviousVersionEx( IntPtr ParentWindow, ObjVer ObjVer, string FileTitleAndExtension ) => throw new NotSupportedException( "VaultObjectOperations.CompareWithPreviousVersionEx is not kept by the in-memory vault." );
		public virtual ObjectVersion CopyConflictObjectAsNewVersionToBaseObject( MFilesAPI.ObjVer BaseObjectObjVer, MFilesAPI.ObjVer ConflictObjectObjVer ) => throw new NotSupportedException( "VaultObjectOperations.CopyConflictObjectAsNewVersionToBaseObject is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties CreateNewAssignment( string assignmentName, string assignmentDescription, TypedValue assignedToUser, TypedValue deadline = null, AccessControlList accessControlList = null ) => throw new NotSupportedException( "VaultObjectOperations.CreateNewAssignment is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties CreateNewEmptySingleFileDocument( PropertyValues propertyValues, string title, string extension, AccessControlList accessControlList = null ) => throw new NotSupportedException( "VaultObjectOperations.CreateNewEmptySingleFileDocument is not kept by the in-memory vault." );
		public virtual int CreateNewObjectExQuick( int objectType, PropertyValues properties, SourceObjectFiles sourceFiles, bool SFD, bool checkIn, AccessControlList accessControlList = null ) => throw new NotSupportedException( "VaultObjectOperations.CreateNewObjectExQuick is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties CreateNewSFDObject( int objectType, PropertyValues properties, SourceObjectFile sourceFile, bool checkIn, AccessControlList accessControlList = null ) => throw new NotSupportedException( "VaultObjectOperations.CreateNewSFDObject is not kept by the in-memory vault." );
		public virtual int CreateNewSFDObjectQuick( int objectType, PropertyValues properties, SourceObjectFile sourceFile, bool checkIn, AccessControlList accessControlList = null ) => throw new NotSupportedException( "VaultObjectOperations.CreateNewSFDObjectQuick is not kept by the in-memory vault." );
		public virtual void DelayedCheckIn( ObjVer objVer ) => throw new NotSupportedException( "VaultObjectOperations.DelayedCheckIn is not kept by the in-memory vault." );
		public virtual void DestroyObject( ObjID objID, bool destroyAllVersions, int objectVersion ) => throw new NotSupportedException( "VaultObjectOperations.DestroyObject is not kept by the in-memory vault." );
		public virtual void DestroyObjectEx( ObjID objID, bool destroyAllVersions, ObjVerVersion objectVersion ) => throw new NotSupportedException( "VaultObjectOperations.DestroyObjectEx is not kept by the in-memory vault." );
		public virtual void DestroyObjects( ObjIDs objIDs ) => throw new NotSupportedException( "VaultObjectOperations.DestroyObjects is not kept by the in-memory vault." );
		public virtual void FollowObject( ObjID objID, bool follow = true ) => throw new NotSupportedException( "VaultObjectOperations.FollowObject is not kept by the in-memory vault." );
		public virtual ObjectVersion ForceUndoCheckout( ObjVer objVer ) => throw new NotSupportedException( "VaultObjectOperations.ForceUndoCheckout is not kept by the in-memory vault." );
		public virtual ObjectVersions GetCollectionMembers( ObjVer objVer ) => throw new NotSupportedException( "VaultObjectOperations.GetCollectionMembers is not kept by the in-memory vault." );
		public virtual EffectivePermissionsForUsers GetEffectivePermissions( ObjVer ObjVer ) => throw new NotSupportedException( "VaultObjectOperations.GetEffectivePermissions is not kept by the in-memory vault." );
		public virtual ObjectVersions GetHistoryEx( ObjID objId, MFHistoryRetrievalMode retrievalMode ) => throw new NotSupportedException( "VaultObjectOperations.GetHistoryEx is not kept by the in-memory vault." );
		public virtual ObjVer GetLatestObjVerEx( ObjID objID, bool allowCheckedOut, bool updateFromServer = false, bool notifyViews = false ) => throw new NotSupportedException( "VaultObjectOperations.GetLatestObjVerEx is not kept by the in-memory vault." );
		public virtual string GetMFilesURLForObjectEx( ObjVer objVer, bool specificVersion, MFilesURLType URLType = MFilesURLType.MFURLType_Default ) => throw new NotSupportedException( "VaultObjectOperations.GetMFilesURLForObjectEx is not kept by the in-memory vault." );
		public virtual string GetMFilesURLForObjectOrFile( ObjID objID, int targetVersion = -1, bool specificVersion = false, int file = -1, MFilesURLType urlType = MFilesURLType.MFURLType_Default ) => throw new NotSupportedException( "VaultObjectOperations.GetMFilesURLForObjectOrFile is not kept by the in-memory vault." );
		public virtual string GetMFilesURLForObjectOrFileEx( ObjVer objVer, FileVer fileVer, bool specificVersion = false, MFilesURLType URLType = MFilesURLType.MFURLType_Default ) => throw new NotSupportedException( "VaultObjectOperations.GetMFilesURLForObjectOrFileEx is not kept by the in-memory vault." );
		public virtual ObjID GetObjIDByOriginalObjID( string originalVaultGUID, ObjID originalObjID ) => throw new NotSupportedException( "VaultObjectOperations.GetObjIDByOriginalObjID is not kept by the in-memory vault." );
		public virtual ObjectVersionDataResults GetObjectDataOfMultipleObjects( ObjVers objVers, ObjectVersionDataRequest objectDataRequest ) => throw new NotSupportedException( "VaultObjectOperations.GetObjectDataOfMultipleObjects is not kept by the in-memory vault." );
		public virtual ObjectVersion GetObjectInfoEx( ObjVer objVer, bool latestVersion, bool updateFromServer = false, bool notifyViews = false ) => throw new NotSupportedException( "VaultObjectOperations.GetObjectInfoEx is not kept by the in-memory vault." );
		public virtual Strings GetObjectLocationsInView( int view, MFLatestSpecificBehavior latestSpecificBehavior, ObjVer objectVersion ) => throw new NotSupportedException( "VaultObjectOperations.GetObjectLocationsInView is not kept by the in-memory vault." );
		public virtual bool GetOfflineAvailability( ObjID objID ) => throw new NotSupportedException( "VaultObjectOperations.GetOfflineAvailability is not kept by the in-memory vault." );
		public virtual ObjIDs GetOfflineObjIDs(  ) => throw new NotSupportedException( "VaultObjectOperations.GetOfflineObjIDs is not kept by the in-memory vault." );
		public virtual ObjectVersion GetRelatedObjectInfo( Lookup lookup, bool updateFromServer = false ) => throw new NotSupportedException( "VaultObjectOperations.GetRelatedObjectInfo is not kept by the in-memory vault." );
		public virtual ObjectVersions GetRelationships( ObjVer objVer, MFRelationshipsMode mode ) => throw new NotSupportedException( "VaultObjectOperations.GetRelationships is not kept by the in-memory vault." );
		public virtual ObjectVersions GetRelationshipsEx( ObjVer objVer, MFRelationshipsMode mode, bool searchInEachObjectType ) => throw new NotSupportedException( "VaultObjectOperations.GetRelationshipsEx is not kept by the in-memory vault." );
		public virtual string GetShortObjectPath( ObjVer ObjVer ) => throw new NotSupportedException( "VaultObjectOperations.GetShortObjectPath is not kept by the in-memory vault." );
		public virtual byte[] GetThumbnailAsBytes( ObjVer objVer, FileVer fileVer, int width, int height, bool getFileIconThumbnailIfRealThumbnailNotAvailable ) => throw new NotSupportedException( "VaultObjectOperations.GetThumbnailAsBytes is not kept by the in-memory vault." );
		public virtual byte[] GetThumbnailOfTypeAsBytes( ObjVer ObjVer, FileVer FileVer, MFThumbnailType ThumbnailType, int MaxWidth, int MaxHeight ) => throw new NotSupportedException( "VaultObjectOperations.GetThumbnailOfTypeAsBytes is not kept by the in-memory vault." );
		public virtual bool IsCheckedOut( ObjID objID, bool updateFromServer = false ) => throw new NotSupportedException( "VaultObjectOperations.IsCheckedOut is not kept by the in-memory vault." );
		public virtual bool IsObjectCheckedOutToThisUserOnThisComputer( ObjID objID, bool updateFromServer = false ) => throw new NotSupportedException( "VaultObjectOperations.IsObjectCheckedOutToThisUserOnThisComputer is not kept by the in-memory vault." );
		public virtual bool IsObjectFollowed( ObjID objID ) => throw new NotSupportedException( "VaultObjectOperations.IsObjectFollowed is not kept by the in-memory vault." );
		public virtual bool IsSingleFileObject( ObjVer objVer ) => throw new NotSupportedException( "VaultObjectOperations.IsSingleFileObject is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties NotifyObjectAccess( ObjID objID ) => throw new NotSupportedException( "VaultObjectOperations.NotifyObjectAccess is not kept by the in-memory vault." );
		public virtual bool ProposeCheckOutForFile( IntPtr parentWindow, ObjectVersionFile objVersionFile, bool canCancel ) => throw new NotSupportedException( "VaultObjectOperations.ProposeCheckOutForFile is not kept by the in-memory vault." );
		public virtual void RejectCheckInReminder( ObjVer objVer ) => throw new NotSupportedException( "VaultObjectOperations.RejectCheckInReminder is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties RemoveFavorite( ObjID objID ) => throw new NotSupportedException( "VaultObjectOperations.RemoveFavorite is not kept by the in-memory vault." );
		public virtual ObjectVersionAndPropertiesOfMultipleObjects RemoveFavorites( ObjIDs objIDs ) => throw new NotSupportedException( "VaultObjectOperations.RemoveFavorites is not kept by the in-memory vault." );
		public virtual ObjectVersion RemoveObject( ObjID objID ) => throw new NotSupportedException( "VaultObjectOperations.RemoveObject is not kept by the in-memory vault." );
		public virtual ObjectVersions ResolveConflict( ObjID participantObjID, bool keepThis ) => throw new NotSupportedException( "VaultObjectOperations.ResolveConflict is not kept by the in-memory vault." );
		public virtual ObjectVersion Rollback( ObjID objID, int rollbackToVersion ) => throw new NotSupportedException( "VaultObjectOperations.Rollback is not kept by the in-memory vault." );
		public virtual ObjectVersion RollbackEx( ObjID objID, ObjVerVersion rollbackToVersion ) => throw new NotSupportedException( "VaultObjectOperations.RollbackEx is not kept by the in-memory vault." );
		public virtual void SetExternalID( ObjID objID, string extID ) => throw new NotSupportedException( "VaultObjectOperations.SetExternalID is not kept by the in-memory vault." );
		public virtual void SetObjectGUID( ObjID objID, string objectGUID ) => throw new NotSupportedException( "VaultObjectOperations.SetObjectGUID is not kept by the in-memory vault." );
		public virtual void SetOfflineAvailability( ObjID objID, bool availableInOfflineMode ) => throw new NotSupportedException( "VaultObjectOperations.SetOfflineAvailability is not kept by the in-memory vault." );
		public virtual void SetSingleFileObject( ObjVer objVer, bool singleFile ) => throw new NotSupportedException( "VaultObjectOperations.SetSingleFileObject is not kept by the in-memory vault." );
		public virtual ObjectWindowResult ShowBasicEditObjectWindow( IntPtr parentWindow, ObjVer objVer ) => throw new NotSupportedException( "VaultObjectOperations.ShowBasicEditObjectWindow is not kept by the in-memory vault." );
		public virtual ObjectWindowResult ShowBasicNewObjectWindow( IntPtr parentWindow, ObjType objectType ) => throw new NotSupportedException( "VaultObjectOperations.ShowBasicNewObjectWindow is not kept by the in-memory vault." );
		public virtual void ShowChangeStateDialogModal( IntPtr ParentWindow, ObjID ObjectID ) => throw new NotSupportedException( "VaultObjectOperations.ShowChangeStateDialogModal is not kept by the in-memory vault." );
		public virtual ObjectVersion ShowCheckInReminder( IntPtr parentWindow, ObjVer objVer, bool asynchronous ) => throw new NotSupportedException( "VaultObjectOperations.ShowCheckInReminder is not kept by the in-memory vault." );
		public virtual bool ShowCheckInReminderDialogModal( IntPtr parentWindow, ObjVer objVer, bool applyEnvironmentConditions ) => throw new NotSupportedException( "VaultObjectOperations.ShowCheckInReminderDialogModal is not kept by the in-memory vault." );
		public virtual ObjectVersion ShowCheckoutPrompt( IntPtr parentWindow, string message, ObjID objID, bool showCancel, bool autoRejectConsequentPrompts = false ) => throw new NotSupportedException( "VaultObjectOperations.ShowCheckoutPrompt is not kept by the in-memory vault." );
		public virtual void ShowCollectionMembersDialog( IntPtr parentWindow, ObjVer objectVersion, bool modeless = false ) => throw new NotSupportedException( "VaultObjectOperations.ShowCollectionMembersDialog is not kept by the in-memory vault." );
		public virtual void ShowCommentsDialogModal( IntPtr parentWindow, ObjID objectID ) => throw new NotSupportedException( "VaultObjectOperations.ShowCommentsDialogModal is not kept by the in-memory vault." );
		public virtual ObjectWindowResult ShowEditObjectWindow( IntPtr parentWindow, MFObjectWindowMode mode, ObjVer objVer ) => throw new NotSupportedException( "VaultObjectOperations.ShowEditObjectWindow is not kept by the in-memory vault." );
		public virtual void ShowHistoryDialogModal( IntPtr parentWindow, ObjID objectID ) => throw new NotSupportedException( "VaultObjectOperations.ShowHistoryDialogModal is not kept by the in-memory vault." );
		public virtual ObjectWindowResult ShowNewObjectWindow( IntPtr parentWindow, MFObjectWindowMode mode, ObjectCreationInfo objectCreationInfo ) => throw new NotSupportedException( "VaultObjectOperations.ShowNewObjectWindow is not kept by the in-memory vault." );
		public virtual ObjectWindowResult ShowPrefilledNewObjectWindow( IntPtr parentWindow, MFObjectWindowMode mode, ObjectCreationInfo objectCreationInfo, PropertyValues prefilledPropertyValues = null, AccessControlList accessControlList = null ) => throw new NotSupportedException( "VaultObjectOperations.ShowPrefilledNewObjectWindow is not kept by the in-memory vault." );
		public virtual void ShowRelatedObjects( IntPtr parentWindow, ObjID sourceObject, ObjectTypeTargetForBrowsing objectTypeTargetForBrowsing, string viewSelectionDialogInfoText = "" ) => throw new NotSupportedException( "VaultObjectOperations.ShowRelatedObjects is not kept by the in-memory vault." );
		public virtual void ShowRelationshipsDialog( IntPtr parentWindow, ObjVer objectVersion, bool modeless = false ) => throw new NotSupportedException( "VaultObjectOperations.ShowRelationshipsDialog is not kept by the in-memory vault." );
		public virtual ObjOrFileVer ShowSelectObjectHistoryDialogModal( IntPtr parentWindow, ObjID objectID, string windowTitle = "" ) => throw new NotSupportedException( "VaultObjectOperations.ShowSelectObjectHistoryDialogModal is not kept by the in-memory vault." );
		public virtual void ShowSubObjectsDialogModal( IntPtr parentWindow, ObjVer objectVersion ) => throw new NotSupportedException( "VaultObjectOperations.ShowSubObjectsDialogModal is not kept by the in-memory vault." );
		public virtual ObjectVersion UndeleteObject( ObjID objID ) => throw new NotSupportedException( "VaultObjectOperations.UndeleteObject is not kept by the in-memory vault." );
		public virtual ObjectVersions UndoCheckoutMultipleObjects( ObjVers ObjVers ) => throw new NotSupportedException( "VaultObjectOperations.UndoCheckoutMultipleObjects is not kept by the in-memory vault." );
	}

	public partial class VaultObjectPropertyOperations
	{
		public virtual ObjectVersionAndProperties ApproveOrRejectAssignment( ObjVer objVer, bool approve ) => throw new NotSupportedException( "VaultObjectPropertyOperations.ApproveOrRejectAssignment is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties ApproveOrRejectAssignmentByUser( ObjVer objVer, bool approve, int userID ) => throw new NotSupportedException( "VaultObjectPropertyOperations.ApproveOrRejectAssignmentByUser is not kept by the in-memory vault." );
		public virtual PropertyValues CreatePropertiesFromFileInformation( FileInformation fileInformation ) => throw new NotSupportedException( "VaultObjectPropertyOperations.CreatePropertiesFromFileInformation is not kept by the in-memory vault." );
		public virtual AccessControlList GenerateAutomaticPermissionsFromPropertyValues( PropertyValues propertyValues ) => throw new NotSupportedException( "VaultObjectPropertyOperations.GenerateAutomaticPermissionsFromPropertyValues is not kept by the in-memory vault." );
		public virtual WorkflowAssignment GetAssignment_DEPRECATED( ObjVer objVer, bool updateFromServer = false ) => throw new NotSupportedException( "VaultObjectPropertyOperations.GetAssignment_DEPRECATED is not kept by the in-memory vault." );
		public virtual string GetPropertiesAsXML( ObjVer objVer, bool updateFromServer = false ) => throw new NotSupportedException( "VaultObjectPropertyOperations.GetPropertiesAsXML is not kept by the in-memory vault." );
		public virtual PropertyValuesForDisplay GetPropertiesForDisplay( ObjVer objVer, bool updateFromServer = false ) => throw new NotSupportedException( "VaultObjectPropertyOperations.GetPropertiesForDisplay is not kept by the in-memory vault." );
		public virtual NamedValues GetPropertiesForMetadataSync( ObjVer objVer, MFMetadataSyncFormat format ) => throw new NotSupportedException( "VaultObjectPropertyOperations.GetPropertiesForMetadataSync is not kept by the in-memory vault." );
		public virtual PropertyValuesOfMultipleObjectsForDisplay GetPropertiesOfMultipleObjectsForDisplay( ObjVers objectVersions ) => throw new NotSupportedException( "VaultObjectPropertyOperations.GetPropertiesOfMultipleObjectsForDisplay is not kept by the in-memory vault." );
		public virtual PropertyValuesWithIconClues GetPropertiesWithIconClues( ObjVer objVer, bool updateFromServer = false ) => throw new NotSupportedException( "VaultObjectPropertyOperations.GetPropertiesWithIconClues is not kept by the in-memory vault." );
		public virtual PropertyValuesWithIconCluesOfMultipleObjects GetPropertiesWithIconCluesOfMultipleObjects( ObjVers objectVersions ) => throw new NotSupportedException( "VaultObjectPropertyOperations.GetPropertiesWithIconCluesOfMultipleObjects is not kept by the in-memory vault." );
		public virtual VersionComment GetVersionComment( MFilesAPI.ObjVer objVer ) => throw new NotSupportedException( "VaultObjectPropertyOperations.GetVersionComment is not kept by the in-memory vault." );
		public virtual VersionComments GetVersionCommentHistory( MFilesAPI.ObjVer objVer ) => throw new NotSupportedException( "VaultObjectPropertyOperations.GetVersionCommentHistory is not kept by the in-memory vault." );
		public virtual ObjectVersionWorkflowState GetWorkflowState( ObjVer objVer, bool updateFromServer = false ) => throw new NotSupportedException( "VaultObjectPropertyOperations.GetWorkflowState is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties MarkAssignmentComplete( ObjVer objVer ) => throw new NotSupportedException( "VaultObjectPropertyOperations.MarkAssignmentComplete is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties MarkAssignmentCompleteByUser( ObjVer objVer, int userID ) => throw new NotSupportedException( "VaultObjectPropertyOperations.MarkAssignmentCompleteByUser is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties SetAllPropertiesWithPermissions( ObjVer objVer, bool allowModifyingCheckedInObject, PropertyValues propertyValues, MFACLEnforcingMode aclEnforcingMode = MFACLEnforcingMode.MFACLEnforcingMode_Automatic, AccessControlList aclProvided = null ) => throw new NotSupportedException( "VaultObjectPropertyOperations.SetAllPropertiesWithPermissions is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties SetAllPropertiesWithPermissionsEx( ObjVer objVer, bool allowModifyingCheckedInObject, PropertyValues propertyValues, MFACLEnforcingMode aclEnforcingMode = MFACLEnforcingMode.MFACLEnforcingMode_Automatic, AccessControlList ACLProvided = null, object electronicSignature = null ) => throw new NotSupportedException( "VaultObjectPropertyOperations.SetAllPropertiesWithPermissionsEx is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties SetAssignment_DEPRECATED( ObjVer objVer, WorkflowAssignment assignment ) => throw new NotSupportedException( "VaultObjectPropertyOperations.SetAssignment_DEPRECATED is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties SetCreationInfoAdmin( ObjVer objVer, bool updateCreatedBy, TypedValue createdBy, bool updateCreated, TypedValue createdUtc ) => throw new NotSupportedException( "VaultObjectPropertyOperations.SetCreationInfoAdmin is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties SetLastModificationInfoAdmin( ObjVer objVer, bool updateLastModifiedBy, TypedValue lastModifiedBy, bool updateLastModified, TypedValue lastModifiedUtc ) => throw new NotSupportedException( "VaultObjectPropertyOperations.SetLastModificationInfoAdmin is not kept by the in-memory vault." );
		public virtual ObjectVersionAndPropertiesOfMultipleObjects SetPropertiesOfMultipleObjects( SetPropertiesParamsOfMultipleObjects setPropertiesParamsOfObjects ) => throw new NotSupportedException( "VaultObjectPropertyOperations.SetPropertiesOfMultipleObjects is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties SetPropertiesWithPermissions( ObjVer objVer, PropertyValues propertyValues, MFACLEnforcingMode aclEnforcingMode = MFACLEnforcingMode.MFACLEnforcingMode_Automatic, AccessControlList aclProvided = null ) => throw new NotSupportedException( "VaultObjectPropertyOperations.SetPropertiesWithPermissions is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties SetPropertiesWithPermissionsEx( ObjVer objVer, PropertyValues propertyValues, MFACLEnforcingMode aclEnforcingMode = MFACLEnforcingMode.MFACLEnforcingMode_Automatic, AccessControlList aclProvided = null, object electronicSignature = null ) => throw new NotSupportedException( "VaultObjectPropertyOperations.SetPropertiesWithPermissionsEx is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties SetVersionComment( ObjVer objVer, PropertyValue versionComment ) => throw new NotSupportedException( "VaultObjectPropertyOperations.SetVersionComment is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties SetWorkflowState( ObjVer objVer, ObjectVersionWorkflowState workflowState ) => throw new NotSupportedException( "VaultObjectPropertyOperations.SetWorkflowState is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties SetWorkflowStateEx( ObjVer objVer, ObjectVersionWorkflowState workflowState, object electronicSignature = null ) => throw new NotSupportedException( "VaultObjectPropertyOperations.SetWorkflowStateEx is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties SetWorkflowStateTransition( ObjVer objVer, int workflow, int stateTransition, string versionComment ) => throw new NotSupportedException( "VaultObjectPropertyOperations.SetWorkflowStateTransition is not kept by the in-memory vault." );
		public virtual ObjectVersionAndProperties SetWorkflowStateTransitionEx( ObjVer objVer, int workflow, int stateTransition, string versionComment, object electronicSignature ) => throw new NotSupportedException( "VaultObjectPropertyOperations.SetWorkflowStateTransitionEx is not kept by the in-memory vault." );
	}

	public partial class VaultObjectTypeOperations
	{
		public virtual ObjType GetBuiltInObjectType( MFBuiltInObjectType objectType ) => throw new NotSupportedException( "VaultObjectTypeOperations.GetBuiltInObjectType is not kept by the in-memory vault." );
		public virtual string GetExternalObjectTypePluginConfigurationDomainIdAdmin( string PluginGUID, int ObjectTypeID ) => throw new NotSupportedException( "VaultObjectTypeOperations.GetExternalObjectTypePluginConfigurationDomainIdAdmin is not kept by the in-memory vault." );
		public virtual string GetExternalObjectTypePluginConfigurationInfoAdmin( string PluginGUID, int ObjectTypeID ) => throw new NotSupportedException( "VaultObjectTypeOperations.GetExternalObjectTypePluginConfigurationInfoAdmin is not kept by the in-memory vault." );
		public virtual ExternalObjectTypePluginInfos GetExternalObjectTypePluginInfosAdmin(  ) => throw new NotSupportedException( "VaultObjectTypeOperations.GetExternalObjectTypePluginInfosAdmin is not kept by the in-memory vault." );
		public virtual void RefreshExternalObjectType( int objectType, MFExternalDBRefreshType refreshType ) => throw new NotSupportedException( "VaultObjectTypeOperations.RefreshExternalObjectType is not kept by the in-memory vault." );
		public virtual ObjTypeAdmin RefreshExternalObjectTypeColumnMappingsAdmin( ObjTypeAdmin ObjectType ) => throw new NotSupportedException( "VaultObjectTypeOperations.RefreshExternalObjectTypeColumnMappingsAdmin is not kept by the in-memory vault." );
		public virtual void RemoveObjectTypeAdmin( int objectTypeID ) => throw new NotSupportedException( "VaultObjectTypeOperations.RemoveObjectTypeAdmin is not kept by the in-memory vault." );
		public virtual ObjTypeAdmin UpdateObjectTypeWithAutomaticPermissionsAdmin( ObjTypeAdmin objectType, bool automaticPermissionsForcedActive = false ) => throw new NotSupportedException( "VaultObjectTypeOperations.UpdateObjectTypeWithAutomaticPermissionsAdmin is not kept by the in-memory vault." );
	}

	public partial class VaultPropertyDefOperations
	{
		public virtual void Recalculate( int propertyDef, bool recalculateCurrentlyEmptyValuesOnly ) => throw new NotSupportedException( "VaultPropertyDefOperations.Recalculate is not kept by the in-memory vault." );
		public virtual void RemovePropertyDefAdmin( int propertyDef, bool copyToAnotherPropertyDef = false, int targetPropertyDef = 0, bool append = false, bool deleteFromClassesIfNecessary = false ) => throw new NotSupportedException( "VaultPropertyDefOperations.RemovePropertyDefAdmin is not kept by the in-memory vault." );
		public virtual void UpdatePropertyDefWithAutomaticPermissionsAdmin( PropertyDefAdmin propertyDefAdmin, TypedValue resetLastUsedValue = null, bool automaticPermissionsForcedActive = false ) => throw new NotSupportedException( "VaultPropertyDefOperations.UpdatePropertyDefWithAutomaticPermissionsAdmin is not kept by the in-memory vault." );
	}

	public partial class VaultUserGroupOperations
	{
		public virtual UserGroupAdmin AddOrUndeleteUserGroup( UserGroupAdmin UserGroup ) => throw new NotSupportedException( "VaultUserGroupOperations.AddOrUndeleteUserGroup is not kept by the in-memory vault." );
		public virtual UserGroupsAdmin GetUserContainersAdmin(  ) => throw new NotSupportedException( "VaultUserGroupOperations.GetUserContainersAdmin is not kept by the in-memory vault." );
		public virtual KeyNamePairs GetUserGroupList(  ) => throw new NotSupportedException( "VaultUserGroupOperations.GetUserGroupList is not kept by the in-memory vault." );
	}

	public partial class VaultUserOperations
	{
		public virtual UserAccount AddOrUndeleteUserAccount( UserAccount User ) => throw new NotSupportedException( "VaultUserOperations.AddOrUndeleteUserAccount is not kept by the in-memory vault." );
		/// <summary>
		/// The ResolveLoginAccount argument is ignored in this stub, so StartingFromVault and
		/// AtServerOnly return the same account from GetLoginAccountOfUser. In the server API, the
		/// argument chooses where the login account is looked up.
		/// </summary>
		public virtual LoginAccount GetLoginAccountOfUserEx( int UserID, ResolveLoginAccount ResolveLoginAccount ) => GetLoginAccountOfUser( UserID );
		public virtual KeyNamePairs GetUserList(  ) => throw new NotSupportedException( "VaultUserOperations.GetUserList is not kept by the in-memory vault." );
		public virtual void ModifyUserAccount( UserAccount User ) => throw new NotSupportedException( "VaultUserOperations.ModifyUserAccount is not kept by the in-memory vault." );
		public virtual void RemoveUserAccount( int UserID ) => throw new NotSupportedException( "VaultUserOperations.RemoveUserAccount is not kept by the in-memory vault." );
		public virtual UserAccount UndeleteUserAccountByGUID( string UserAccountGUIDToUndelete, UserAccount User ) => throw new NotSupportedException( "VaultUserOperations.UndeleteUserAccountByGUID is not kept by the in-memory vault." );
	}

	public partial class VaultWorkflowOperations
	{
		public virtual SignatureSettings GetStateTransitionSignatureSettings( int fromState, int toState ) => throw new NotSupportedException( "VaultWorkflowOperations.GetStateTransitionSignatureSettings is not kept by the in-memory vault." );
		public virtual SignatureSettings GetStateTransitionSignatureSettingsByID( int stateTransition ) => throw new NotSupportedException( "VaultWorkflowOperations.GetStateTransitionSignatureSettingsByID is not kept by the in-memory vault." );
		public virtual StateTransitionsForClient GetWorkflowStateTransitions( int workflow, TypedValue currentState = null ) => throw new NotSupportedException( "VaultWorkflowOperations.GetWorkflowStateTransitions is not kept by the in-memory vault." );
		public virtual string GetWorkflowStateTransitionsAsJSON( int workflow, TypedValue currentState = null, ObjVer objVer = null ) => throw new NotSupportedException( "VaultWorkflowOperations.GetWorkflowStateTransitionsAsJSON is not kept by the in-memory vault." );
		public virtual StateTransitionsForClient GetWorkflowStateTransitionsEx( int workflow, TypedValue currentState = null, ObjVer objVer = null ) => throw new NotSupportedException( "VaultWorkflowOperations.GetWorkflowStateTransitionsEx is not kept by the in-memory vault." );
		public virtual States GetWorkflowStates( int workflow, TypedValue currentState = null ) => throw new NotSupportedException( "VaultWorkflowOperations.GetWorkflowStates is not kept by the in-memory vault." );
		public virtual States GetWorkflowStatesEx( int workflow, TypedValue currentState = null, ObjVer objVer = null ) => throw new NotSupportedException( "VaultWorkflowOperations.GetWorkflowStatesEx is not kept by the in-memory vault." );
		public virtual Workflows GetWorkflowsForClient( bool updateFromServer = false ) => throw new NotSupportedException( "VaultWorkflowOperations.GetWorkflowsForClient is not kept by the in-memory vault." );
		public virtual void RemoveWorkflowAdmin( int workflowID ) => throw new NotSupportedException( "VaultWorkflowOperations.RemoveWorkflowAdmin is not kept by the in-memory vault." );
		public virtual void RemoveWorkflowsAdmin( IDs IDs ) => throw new NotSupportedException( "VaultWorkflowOperations.RemoveWorkflowsAdmin is not kept by the in-memory vault." );
	}


	// Types the members above name.
	public partial class EffectivePermissionsForUsers { }
	public partial class ExternalObjectTypePluginInfos { }
	public partial class FileInformation { }
	public partial class KeyNamePairs { }
	public partial class Languages { }
	/// <summary>
	/// These enums declare no members in this stub, unlike the server API, where each one names its
	/// modes. Only default values or cast numbers can be passed here.
	/// </summary>
	public enum MFHistoryRetrievalMode { }
	public enum MFLatestSpecificBehavior { }
	public enum MFMetadataSyncFormat { }
	public enum MFObjectWindowMode { }
	public enum MFThumbnailType { }
	public partial class MetadataStructureAliases { }
	public partial class ObjVerVersion { }
	public partial class ObjectCreationInfo { }
	public partial class ObjectTypeTargetForBrowsing { }
	public partial class ObjectVersionDataRequest { }
	public partial class ObjectVersionDataResults { }
	public partial class ObjectVersionFile { }
	public partial class ObjectVersionWorkflowState { }
	public partial class ObjectWindowResult { }
	public partial class PropertyValuesForDisplay { }
	public partial class PropertyValuesOfMultipleObjectsForDisplay { }
	public partial class PropertyValuesWithIconClues { }
	public partial class PropertyValuesWithIconCluesOfMultipleObjects { }
	public partial class SetPropertiesParamsOfMultipleObjects { }
	public partial class SignatureSettings { }
	public partial class StateTransitionsForClient { }
	public partial class VaultAutomaticMetadataOperations { }
	public partial class VaultClientOperations { }
	public partial class VaultCloudManagementApiOperations { }
	public partial class VaultConversationOperations { }
	public partial class VaultCustomApplicationManagementOperations { }
	public partial class VaultDataSetOperations { }
	public partial class VaultDocumentComparisonOperations { }
	public partial class VaultElectronicSignatureOperations { }
	public partial class VaultEventLogOperations { }
	public partial class VaultExtensionAuthenticationOperations { }
	public partial class VaultManagementOperationsAccess { }
	public partial class VaultNotificationOperations { }
	public partial class VaultScheduledJobManagementOperations { }
	public partial class VaultServerDataPushOperations { }
	public partial class VaultSharedLinkOperations { }
	public partial class VaultTraditionalFolderOperations { }
	public partial class VaultUserOperationsEx { }
	public partial class VaultWOPIOperations { }
	public partial class VersionComment { }
	public partial class VersionComments { }
	public partial class WorkflowAssignment { }
	public enum ResolveLoginAccount { StartingFromVault, AtServerOnly }
}
