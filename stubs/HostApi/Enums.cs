// Stands in for the enumerations of the document server's API (namespace MFilesAPI).
// Only the members the code names; two spellings of one member share its value.
using System;

namespace MFilesAPI
{
	public enum MFACLEnforcingMode { MFACLEnforcingMode_Automatic = 0 }

	public enum MFApplicationLicenseStatus
	{
		MFApplicationLicenseStatusUnknown = 0,
		MFApplicationLicenseStatusNotInstalled = 1,
		MFApplicationLicenseStatusValid = 2,
		MFApplicationLicenseStatusOK = 2,
		MFApplicationLicenseStatusTrial = 3,
		MFApplicationLicenseStatusGracePeriod = 4,
		MFApplicationLicenseStatusInvalid = 5,
		MFApplicationLicenseStatusFormatError = 6
	}

	public enum MFAutoStateTransitionMode { MFAutoStateTransitionModeNone = 0, MFAutoStateTransitionModeVBScript = 2 }

	public enum MFAutomaticValueType { MFAutomaticValueTypeNone = 0, MFAutomaticValueTypeCalculatedWithVBScript = 3, MFAutomaticValueTypeWithVBScript = 4 }

	public enum MFBuiltInObjectType
	{
		MFBuiltInObjectTypeSysAnyObjectType = -1,
		MFBuiltInObjectTypeDocumentOrDocumentCollection = -102,
		MFBuiltInObjectTypeDocument = 0,
		MFBuiltInObjectTypeDocumentCollection = 9,
		MFBuiltInObjectTypeReport = 15
	}

	public enum MFBuiltInDocumentClass { MFBuiltInDocumentClassUnclassifiedDocument = 0 }

	public enum MFBuiltInObjectClass { MFBuiltInObjectClassGenericAssignment = -100 }

	public enum MFBuiltInUserGroup { MFBuiltInUserGroupAllInternalAndExternalUsers = 1, MFBuiltInUserGroupAllInternalUsers = 2 }

	public enum MFBuiltInView { MFBuiltInViewRecentlyAccessedByMe = 5 }

	public enum MFBuiltInPropertyDef
	{
		MFBuiltInPropertyDefNameOrTitle = 0,
		MFBuiltInPropertyDefCreated = 20,
		MFBuiltInPropertyDefLastModified = 21,
		MFBuiltInPropertyDefSingleFileObject = 22,
		MFBuiltInPropertyDefCreatedBy = 25,
		MFBuiltInPropertyDefLastModifiedBy = 23,
		MFBuiltInPropertyDefStatusChanged = 24,
		MFBuiltInPropertyDefState = 39,
		MFBuiltInPropertyDefWorkflow = 38,
		MFBuiltInPropertyDefStateEntered = 40,
		MFBuiltInPropertyDefObjectChanged = 89,
		MFBuiltInPropertyDefSizeOnServerThisVersion = 31,
		MFBuiltInPropertyDefSizeOnServerAllVersions = 32,
		MFBuiltInPropertyDefClass = 100,
		MFBuiltInPropertyDefIsTemplate = 37,
		MFBuiltInPropertyDefOriginalPath = 75,
		MFBuiltInPropertyDefStateTransition = 99,
		MFBuiltInPropertyDefDeleted = 27
	}

	public enum MFBuiltInValueList
	{
		MFBuiltInValueListClasses = 1,
		MFBuiltInValueListClassGroups = 2,
		MFBuiltInValueListUsers = 6,
		MFBuiltInValueListWorkflows = 7,
		MFBuiltInValueListStates = 8,
		MFBuiltInValueListStateTransitions = 17,
		MFBuiltInValueListUserGroups = 16
	}

	public enum MFConditionType
	{
		MFConditionTypeEqual = 1,
		MFConditionTypeNotEqual = 2,
		MFConditionTypeGreaterThan = 3,
		MFConditionTypeLessThan = 4,
		MFConditionTypeGreaterThanOrEqual = 5,
		MFConditionTypeLessThanOrEqual = 6,
		MFConditionTypeContains = 7,
		MFConditionTypeStartsWith = 8,
		MFConditionTypeDoesNotContain = 9,
		MFConditionTypeDoesNotStartWith = 10,
		MFConditionTypeMatchesWildcardPattern = 11,
		MFConditionTypeDoesNotMatchWildcardPattern = 12,
		MFConditionTypeIsMissing = 13,
		MFConditionTypeIsNotMissing = 14,
		MFConditionTypeStartsWithAtWordBoundary = 15,
		MFConditionTypeContainsAnyBitwise = 16,
		MFConditionTypeDoesNotContainAnyBitwise = 17
		,
		// Names the AI assistant's search-condition conversion uses.
		MFConditionTypeNotContains = MFConditionTypeDoesNotContain,
		MFConditionTypeEndsWith = 18
	}

	public enum MFDataFunction
	{
		MFDataFunctionNoOp = 0,
		MFDataFunctionMonth = 1,
		MFDataFunctionYear = 2,
		MFDataFunctionYearAndMonth = 3,
		MFDataFunctionDate = 4,
		MFDataFunctionDaysFrom = 5,
		MFDataFunctionDaysTo = 6,
		MFDataFunctionLeftChars = 7,
		MFDataFunctionInitialCharGroup = 8,
		MFDataFunctionIntegerSegment = 9
		,
		// Names the AI assistant's folder filters use.
		MFDataFunctionNoFunction = MFDataFunctionNoOp,
		MFDataFunctionYearMonthDay = MFDataFunctionDate,
		MFDataFunctionGroupABCSum = 10,
		MFDataFunctionGroupABCAverage = 11,
		MFDataFunctionGroupABCVariance = 12,
		MFDataFunctionGroupABCStandardDeviation = 13,
		MFDataFunctionExpandCollapse = 14
	}

	public enum MFDataType
	{
		MFDatatypeUninitialized = 0,
		MFDatatypeText = 1,
		MFDatatypeInteger = 2,
		MFDatatypeFloating = 3,
		MFDatatypeDate = 5,
		MFDatatypeTime = 6,
		MFDatatypeTimestamp = 7,
		MFDatatypeBoolean = 8,
		MFDatatypeLookup = 9,
		Lookup = 9,
		MFDatatypeMultiSelectLookup = 10,
		MFDatatypeInteger64 = 11,
		MFDatatypeFILETIME = 12,
		MFDatatypeMultiLineText = 13,
		MFDatatypeACL = 14
	}

	public enum MFEventHandlerType
	{
		MFEventHandlerNone = 0,
		MFEventHandlerAnyEvent = 1,
		MFEventHandlerCreatingFolderObject = 2,
		MFEventHandlerCreatingNewObjectFinalize = 3,
		MFEventHandlerAfterCreateNewObjectFinalize = 6,
		MFEventHandlerVaultExtensionMethod = 4,
		MFEventHandlerAppExtensionMethod = 4,
		MFEventHandlerVaultAnonymousExtensionMethod = 5,
		MFEventHandlerAnonymousAppExtensionMethod = 5,
		MFEventHandlerAfterCreateLoginAccount = 10,
		MFEventHandlerAfterModifyLoginAccount = 11,
		MFEventHandlerAfterDeleteLoginAccount = 12,
		MFEventHandlerAfterCreateUserAccount = 13,
		MFEventHandlerAfterModifyUserAccount = 14,
		MFEventHandlerAfterDeleteUserAccount = 15,
		MFEventHandlerAfterCreateUserGroup = 16,
		MFEventHandlerAfterModifyUserGroup = 17,
		MFEventHandlerAfterDeleteUserGroup = 18,
		MFEventHandlerGroupMembershipAccountCreate = 19,
		MFEventHandlerGroupMembershipAccountRemove = 20,
		MFEventHandlerGroupMembershipGroupCreate = 21,
		MFEventHandlerGroupMembershipGroupRemove = 22
	}

	public enum MFExpressionType
	{
		MFExpressionTypeUninitialized = 0,
		MFExpressionTypePropertyValue = 1,
		MFExprTypePropertyValue = 1,
		MFExpressionTypeDataPropertyValue = 1,
		MFExpressionTypeStatusValue = 2,
		MFExprTypeStatusValue = 2,
		MFExpressionTypeFileValue = 3,
		MFExprTypeFileValue = 3,
		MFExpressionTypeTypedValue = 4,
		MFExprTypeTypedValue = 4,
		MFExpressionTypePermissions = 5,
		MFExprTypePermissions = 5,
		MFExpressionTypeAnyField = 6,
		MFExprTypeAnyField = 6,
		MFExpressionTypeObjectIDSegment = 7,
		MFExprTypeObjectIDSegment = 7
		,
		// Names the AI assistant's search-condition conversion uses.
		MFExpressionTypeProperty = 1,
		MFExpressionTypeStatus = 2,
		MFExpressionTypeIndeterminate = 8
	}

	public enum MFilesURLType
	{
		MFilesURLTypeDefault = 0,
		MFURLType_Default = 0,
		MFilesURLTypeShow = 1,
		MFilesURLTypeView = 2,
		MFilesURLTypeEdit = 3,
		MFilesURLTypeOpen = 4,
		MFilesURLTypeMetadataCard = 5
	}

	public enum MFExternalDBRefreshType { MFExternalDBRefreshTypeNone = 0 }

	public enum MFFileValueType
	{
		MFFileValueTypeHasFiles = 1,
		MFFileValueTypeFileName = 2,
		MFFileValueTypeFileSize = 3,
		MFFileValueTypeCreationTime = 4,
		MFFileValueTypeChangeTime = 5,
		MFFileValueTypeFileID = 6,
		MFFileValueTypeDuplicatesOnly = 7,
		MFFileValueTypeLinkedToExtLoc = 8,
		MFFileValueTypeLinkedToExtLocID = 9
	}

	public enum MFFileVerVersionType { MFFileVerVersionTypeLatest = -1 }

	[Flags]
	public enum MFFullTextSearchFlags
	{
		MFFullTextSearchFlagsNone = 0,
		MFFullTextSearchFlagsStemming = 1,
		MFFullTextSearchFlagsLookInMetaData = 2,
		MFFullTextSearchFlagsLookInFileData = 4,
		MFFullTextSearchFlagsTypeAnyWords = 8,
		MFFullTextSearchFlagsTypeAllWords = 16
	}

	public enum MFLoginServerRole { MFLoginServerRoleNone = 0, MFLoginServerRoleAdministrator = 1, MFLoginServerRoleSystemAdministrator = 1 }

	public enum MFMetadataStructureItem
	{
		MFMetadataStructureItemNone = 0,
		MFMetadataStructureItemObjectType = 1,
		MFMetadataStructureItemPropertyDef = 2,
		MFMetadataStructureItemClass = 3,
		MFMetadataStructureItemObjectClass = 3,
		MFMetadataStructureItemClassGroup = 4,
		MFMetadataStructureItemValueList = 5,
		MFMetadataStructureItemValueListItem = 6,
		MFMetadataStructureItemValueListQualifiedItem = 7,
		MFMetadataStructureItemWorkflow = 8,
		MFMetadataStructureItemState = 9,
		MFMetadataStructureItemStateTransition = 10,
		MFMetadataStructureItemNamedACL = 11,
		MFMetadataStructureItemNamedAcl = 11,
		MFMetadataStructureItemUserAccount = 12,
		MFMetadataStructureItemUserDef = 12,
		MFMetadataStructureItemUserGroup = 13,
		MFMetadataStructureItemView = 14,
		MFMetadataStructureItemViewDef = 14,
		MFMetadataStructureItemEventHandler = 15
	}

	public enum MFNamedValueType
	{
		MFUserDefinedValue = 0,
		MFConfigurationValue = 1,
		MFConfigurationNamedValues = 1,
		MFSystemAdminConfiguration = 2,
		MFAdminConfiguration = 3,
		MFSavedConfiguration = 4,
		MFSharedNamedValues = 5,
		MFMachineNamedValue = 6,
		MFNamedValueTypeFile = 7,
		MFNamedValueTypeVaultStructure = 8,
		MFSystemConfigurationNamedValueType = 9,
		MFSystemConfigurationCustomNamedValueType = 10,
		MFValueSettingMachine = 11,
		MFRawBytes = 12,
		MFNamedValueTypeNone = 13,
		MFConfidentialNamedValues = 14,
		MFSystemTemporaryForVault = 15,
		// Names the batch processor uses for system settings, shared settings and annotations.
		MFSystemSettings = MFSystemAdminConfiguration,
		MFSharedValue = MFSharedNamedValues,
		MFNamedValueTypeAnnotations = 100
		,
		// Names the AI assistant uses for the server's advanced vault settings and the settings shared by all servers.
		MFNamedValueTypeVaultApplication = 101,
		MFSharedSettingsNamedValues = MFSharedNamedValues,
		MFUserNamedValueStorage = MFUserDefinedValue,
		MFVaultNamedValueStorage = MFConfigurationValue,
		// Name the smart classifier uses for the values its applications keep.
		MFAppNamedValues = MFNamedValueTypeVaultApplication
	}

	[Flags]
	public enum MFObjectTypeAccess { MFObjectTypeAccessNone = 0, MFObjectTypeAccessView = 1 }

	public enum MFParentChildBehavior { MFParentChildBehaviorNone = 0, MFParentChildBehaviorIncludeParentValues = 1, MFParentChildBehaviorIncludeChildValues = 2 }

	public enum MFPermission { MFPermissionNotSet = 0, MFPermissionAllow = 1, MFPermissionDeny = 2 }

	public enum MFPermissionsExpressionType
	{
		MFPermissionsExpressionTypeVisibleTo = 1,
		MFPermissionsExpressionTypeEditableBy = 2,
		MFPermissionsExpressionTypeDeletableBy = 3,
		MFPermissionsExpressionTypePermissionsChangeableBy = 4,
		MFPermissionsExpressionTypeObjectsAttachableToThisItemBy = 5,
		MFPermissionsExpressionTypeFullControlBy = 6,
		MFPermissionsExpressionTypeACL = 7
	}

	[Flags]
	public enum MFPropertyDefAccess { MFPropertyDefAccessNone = 0, MFPropertyDefAccessView = 1 }

	[Flags]
	public enum MFRelationshipsMode
	{
		MFRelationshipsModeFrom = 1,
		MFRelationshipsModeTo = 2,
		MFRelationshipsModeAll = 3,
		MFRelationshipsModeFull = 7
	}

	[Flags]
	public enum MFSearchFlags { MFSearchFlagNone = 0, MFSearchFlagReturnLatestVisibleVersion = 1, MFSearchFlagDisableRelevancyRanking = 2, MFSearchFlagIncludeUnmanagedObjects = 4 }

	[Flags]
	public enum MFSpecialObjectFlag { MFSpecialObjectFlagNone = 0, MFSpecialObjectFlagUnmanagedReference = 1 }

	public enum MFStatusType
	{
		MFStatusTypeCheckedOut = 1,
		MFStatusTypeCheckedOutTo = 2,
		MFStatusTypeCheckedOutAt = 3,
		MFStatusTypeDeleted = 4,
		MFStatusTypeObjectID = 5,
		MFStatusTypeObjectVersionID = 6,
		MFStatusTypeObjectTypeID = 7,
		MFStatusTypeObjectTypeAndID = 8,
		MFStatusTypeIsLatestCheckedInVersion = 9,
		MFStatusTypeLatestOrSpecific = 10,
		MFStatusTypeExtID = 11,
		MFStatusTypeObjectFlags = 12,
		MFStatusTypeOriginalObjectID = 13,
		MFStatusTypeOriginalObjectIDSegment = 14,
		MFStatusTypeOriginalObjectType = 15,
		MFStatusTypeOriginalVaultGUID = 16
	}

	public enum MFTaskQueueProcessingBehavior
	{
		MFProcessingBehaviorConcurrent = 0,
		MFTaskQueueProcessingBehaviorConcurrent = 0,
		MFProcessingBehaviorSequential = 1
	}

	public enum MFTaskState
	{
		MFTaskStateUnknown = 0,
		MFTaskStateWaiting = 1,
		MFTaskStateInProgress = 2,
		MFTaskStateCompleted = 3,
		MFTaskStateFailed = 4,
		MFTaskStateCanceled = 5,
		MFTaskStateCancelled = 5,
		MFTaskStatePaused = 6,
		MFTaskStatePending = 7
	}

	public enum MFUserAccountVaultRole { MFUserAccountVaultRoleNone = 0, MFUserAccountVaultRoleAdministrator = 1, MFUserAccountVaultRoleFullControl = 1 }

	public enum MFUserOrUserGroupType
	{
		MFUserOrUserGroupTypeUserAccount = 1,
		MFUserOrUserGroupTypeUser = 1,
		MFUserOrUserGroupTypeUserGroup = 2,
		MFUserOrUserGroupTypeRoleMember = 3,
		MFUserOrUserGroupTypeExternalUserOrGroup = 4
	}

	public enum MFValidationType { MFValidationTypeNone = 0, MFValidationTypeVBScript = 3 }

	[Flags]
	public enum MFVaultAccess { MFVaultAccessNone = 0, MFVaultAccessRead = 1, MFVaultAccessChangeObjectSecurity = 2 }
}
