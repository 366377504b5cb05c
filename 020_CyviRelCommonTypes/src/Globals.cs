/*
 * Declares the shared enums and two small interfaces used across the types layer. Most enums carry
 * a NativeTypeAttribute with a native name, so NativeTypeAttribute.GetForType resolves them
 * instead of throwing, but only those with IsEnum = true report CanAssignDirectly. Some members
 * also carry EnumMember values, and serializers that honour that attribute write those strings in
 * place of the member names. Members without an explicit value take the previous value plus one,
 * so their numbers depend on declaration order. IHasObjID extends IHasExternalRepositoryID, so any
 * type that exposes an ObjID must also expose an ExternalRepositoryID.
 */
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
    /// <summary>
    /// IsEnum = true makes CanAssignDirectly true for this enum and for PropertySetByType. Enums
    /// tagged without IsEnum, such as RepositoryConnectionStatus, report false.
    /// </summary>
    [NativeType("MF_ConversationType", IsEnum = true)]
    public enum ConversationType
    {
        Undefined = 0,
        Aino = 1,
    }

    [NativeType("MF_PropertySetByType", IsEnum = true)]
    public enum PropertySetByType
    {
        Undefined = 0,
        System = 1,
        User = 2,
        AI = 3,
    }

    /// <summary>
    /// Implicit numbering gives Active = 1, Unresponsive = 2 and InvalidConfiguration = 3.
    /// </summary>
    [NativeType("MF_RepositoryConnectionStatus")]
    public enum RepositoryConnectionStatus
    {
        Disabled = 0,
        Active,
        Unresponsive,
        InvalidConfiguration
    }

    /// <summary>
    /// The numbers are positions, not version numbers: V10 = 0, V11 = 1, V12 = 2.
    /// </summary>
    [NativeType("MF_IDOLVersion")]
    public enum IdolVersion
    {
        V10 = 0,
        V11,
        V12
    }

    [NativeType("MF_IndexConfigurationType")]
    public enum IndexConfigurationType
    {
        Unknown = 0,
        Legacy,
        Shared,
        Any
    }

    /// <summary>
    /// Implicit values run from DtSearch = 1 to Goldfish = 6. The serialized text is the camel-case
    /// string in each EnumMember, for example "azureSearch" for 3.
    /// </summary>
    [NativeType("MF_SearchEngine")]
    public enum SearchEngine
    {
        [System.Runtime.Serialization.EnumMember(Value = "unspecified")]
        Unspecified = 0,
        [System.Runtime.Serialization.EnumMember(Value = "dtSearch")]
        DtSearch,
        [System.Runtime.Serialization.EnumMember(Value = "idol")]
        Idol,
        [System.Runtime.Serialization.EnumMember(Value = "azureSearch")]
        AzureSearch,
        [System.Runtime.Serialization.EnumMember(Value = "smartSearch")]
        SmartSearch,
        [System.Runtime.Serialization.EnumMember(Value = "ainoSearch")]
        AinoSearch,
        [System.Runtime.Serialization.EnumMember(Value = "goldfish")]
        Goldfish
    }

    /// <summary>
    /// Values follow declaration order from NoOp = 0 to InitialCharGroup = 9, with LeftChars = 8.
    /// Inserting a member in the middle renumbers every member after it.
    /// </summary>
    [NativeType("MF_DataFunction")]
    public enum DataFunction
    {
        /// <summary>
        /// No operation (just return input value).
        /// </summary>
        NoOp = 0,

        /// <summary>
        /// Extract from a date value.
        /// </summary>
        Year,

        /// <summary>
        /// Extract from a date value.
        /// </summary>
        Month,

        /// <summary>
        /// Extract from a date value.
        /// </summary>
        YearAndMonth,

        /// <summary>
        /// Extract from a date value.
        /// </summary>
        Date,

        /// <summary>
        /// Get days from the given timestamp (to NOW).
        /// </summary>
        DaysFrom,

        /// <summary>
        /// Get days from the given timestamp (from NOW).
        /// </summary>
        DaysTo,

        /// <summary>
        /// Extract a range
        /// </summary>
        IntegerSegment,

        /// <summary>
        /// Extract from the left.
        /// </summary>
        LeftChars,

        /// <summary>
        /// Extract from the left.
        /// </summary>
        InitialCharGroup
    }

    /// <summary>
    /// Undefined serializes as an empty string. False is 1 and True is 2, so a default value is
    /// Undefined, and casting a bool's 0 or 1 does not give the matching member.
    /// </summary>
    [NativeType("MF_TriStateBoolean")]
    public enum TriStateBoolean
    {
        [System.Runtime.Serialization.EnumMember(Value = "")]
        Undefined = 0,
        [System.Runtime.Serialization.EnumMember(Value = "false")]
        False = 1,
        [System.Runtime.Serialization.EnumMember(Value = "true")]
        True = 2
    }

    /// <summary>
    /// OR-ing with 0x00000000 changes nothing, so SearchTypeAllWords is 0x00020000 and
    /// SearchTypeAnyWords is 0x00040000. These are separate bits and can both be set.
    /// </summary>
    [System.Flags]
    [NativeType("FTSFLAGS")]
    public enum FullTextSearchFlag
    {
        None = 0,
        SearchStemming = 4,
        SearchTypeAllWords = 0x00000000 | 0x00020000,
        SearchTypeAnyWords = 0x00000000 | 0x00040000,
        LookInMetaData = 0x10000000,
        LookInFileData = 0x20000000,
        /// <summary>
        /// 0x4 | 0x00020000 | 0x10000000 | 0x20000000 gives 0x30020004.
        /// </summary>
        Default = SearchStemming | SearchTypeAllWords | LookInMetaData | LookInFileData,
    }

    [NativeType("MF_FileVerType")]
    public enum FileVerType
    {
        Uninitialized = 0,
        Latest = 1,
        Any = 2,
        Specific = 3
    }

    [NativeType("MF_VersionVisibilityCheckContext")]
    public enum VersionVisibilityCheckContext
    {
        Generic = 0,
        SearchResults = 1
    }

    [NativeType("MF_IndexedDataType")]
    public enum IndexedDataType
    {
        Unspecified = 0,
        Metadata = 1,
        Filedata = 2,
        Combined = 3,
    }

    /// <summary>
    /// Implicit values run from HasFiles = 0 to HasDuplicates = 8.
    /// </summary>
    [NativeType("MF_FileValueType")]
    public enum FileValueType
    {
        HasFiles = 0,           // MFCriteria only
        FileName,               // MFSimpleSearchValue only
        FileSize,               // MFSimpleSearchValue only
        FileID,                 // MFSimpleSearchValue only
        CreationTime,           // MFSimpleSearchValue only
        ChangeTime,             // MFSimpleSearchValue only
        LinkedToExtLoc,         // MFSimpleSearchValue only
        LinkedToExtLocID,       // MFSimpleSearchValue only
        HasDuplicates           // MFCriteria only
    }

    [NativeType("MF_FileSizePrecision")]
    public enum FileSizePrecision
    {
        Exact = 0,
        Estimate,
        Unknown
    }

    /// <summary>
    /// NextAvailableValue_DoNotUse is computed from Permissions, so it stays one above it
    /// (currently 4). IgnoreDataMember is applied to that member only.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    [NativeType("MF_ExtensionAuthenticationSpecialUserType")]
    public enum ExtensionAuthenticationSpecialUserType
    {
        None = 0,
        Common = 1,
        Background = 2,

        /// <summary>
        /// Special user type, used e.g. when running on a permissible extension.
        /// </summary>
        /// <remarks>Added v9.1.</remarks>
        /// <version>9.1</version>
        Permissions = 3,

        /// <summary>
        /// Placeholder. Do not use.
        /// </summary>
        [System.Runtime.Serialization.IgnoreDataMember()]
        NextAvailableValue_DoNotUse = Permissions + 1
    }

    /// <summary>
    /// This enum has a single member, Simple = 0, which serializes as "simple".
    /// </summary>
    [NativeType("MF_IndexerPartitioningMode")]
    public enum IndexerPartitioningMode
    {
        [System.Runtime.Serialization.EnumMember(Value = "simple")]
        Simple = 0,
    }
    
    /// <summary>
    /// Values are Unknown = 0 through Aborted = 3, and each serializes as its lowercase EnumMember
    /// text.
    /// </summary>
    [NativeType("MF_IndexerDataAvailability")]
    public enum IndexerDataAvailability
    {
        [System.Runtime.Serialization.EnumMember(Value = "unknown")]
        Unknown = 0,
        [System.Runtime.Serialization.EnumMember(Value = "available")]
        Available,
        [System.Runtime.Serialization.EnumMember(Value = "exhausted")]
        Exhausted,
        [System.Runtime.Serialization.EnumMember(Value = "aborted")]
        Aborted
    }

    /// <summary>
    /// Implicit numbering ends with CheckACLModifications = 11, so a new member appended here gets
    /// 12.
    /// </summary>
    [NativeType("MF_IndexerEventType")]
    public enum IndexerEventType
    {
        Unspecified = 0,
        CheckModifications,
        Shutdown,
        RebuildIndex,
        ShutdownWithCommit,
        ResetAndRebuildMetadataIndex,
        CompressIndex,
        UpdateRelevanceScores,
        CheckDestructions,
        NightlyMaintenance,
        ProceedWithMaintenance,
        CheckACLModifications,
    }

    /// <summary>
    /// UserAndSystem = 3 equals User | System (1 | 2), but the enum has no Flags attribute, so a
    /// combined value is only named because 3 is declared.
    /// </summary>
    [NativeType("MF_LogicalTimestampIntegerPrioritySeparationMode")]
    public enum LogicalTimestampIntegerPrioritySeparationMode
    {
        All = 0,
        User = 1,
        System = 2,
        UserAndSystem = 3,
    }

    /// <summary>
    /// Every value is explicit, 0 to 5, so reordering the lines does not change them.
    /// </summary>
    [NativeType("MF_LogicalTimestampIntegerSlotType")]
    public enum LogicalTimestampIntegerSlotType
    {
        Modifications = 0,
        Destructions = 1,
        ModificationsQuickIndex = 2,
        DestructionsQuickIndex = 3,
        AclModifications = 4,
        ModificationsLiFo = 5,
    }

    [NativeType("MF_LogicalTimestampType")]
    public enum LogicalTimestampType
    {
        Uninitialized = 0,
        Ignored = 1,
        Integer = 2,
        String = 3,
        IntegerAndString = 4,
    }

    /// <summary>
    /// Values follow declaration order: CalculatedWithPlaceholders = 1 through
    /// AutoNumberWithVBScript = 4.
    /// </summary>
    [NativeType("MF_AutomaticValueType")]
    public enum AutomaticPropertyValueType
    {
        None = 0,
        CalculatedWithPlaceholders,
        CalculatedWithVBScript,
        AutoNumberSimple,
        AutoNumberWithVBScript
    }

    /// <summary>
    /// IncludeChildValues = 1 and IncludeParentValues = 2 come from their order after None.
    /// </summary>
    [NativeType("MF_ParentChildBehavior")]
    public enum ParentChildBehavior
    {
        None = 0,
        IncludeChildValues,    // On class: bring the child object's values to the search results.
        IncludeParentValues,   // On class: bring the parent object's values to the search results.
    }

    /// <summary>
    /// ACL = 0, and the "...By" members follow as 1 to 6, ending with ObjectsAttachableToThisItemBy
    /// = 6.
    /// </summary>
    [NativeType("MF_PermissionsExpressionType")]
    public enum PermissionsExpressionType
    {
        ACL = 0,
        VisibleTo,
        EditableBy,
        PermissionsChangeableBy,
        FullControlBy,
        DeletableBy,
        ObjectsAttachableToThisItemBy
    }

    /// <summary>
    /// Implicit values run from PropertyValue = 1 to AlwaysTrue = 8.
    /// </summary>
    [NativeType("MF_ExpressionType")]
    public enum ExpressionType
    {
        Uninitialized = 0,
        PropertyValue,
        DocIDSegment,
        StatusValue,
        FileValue,
        TypedValue,
        AnyField,
        Permissions,
        AlwaysTrue
    }

    /// <summary>
    /// Members without an EnumMember, such as Integer or Date, serialize under their own names.
    /// Several others serialize under text whose case differs from the member name, for example
    /// FloatingPoint as "Float" and MultiselectLookup as "MultiSelectLookup". Uninitialized
    /// serializes as an empty string.
    /// </summary>
    [NativeType("MF_Datatype")]
    public enum DataType
    {
        [System.Runtime.Serialization.EnumMember(Value = "")]
        Uninitialized = 0,
        [System.Runtime.Serialization.EnumMember(Value = "text")]
        Text = 1,
        Integer = 2,
        [System.Runtime.Serialization.EnumMember(Value = "Float")]
        FloatingPoint = 3,
        [System.Runtime.Serialization.EnumMember(Value = "Fixed")]
        FixedPoint = 4,
        Date = 5,
        Time = 6,
        Timestamp = 7,
        Boolean = 8,
        Lookup = 9,
        [System.Runtime.Serialization.EnumMember(Value = "MultiSelectLookup")]
        MultiselectLookup = 10,
        Integer64 = 11,
        [System.Runtime.Serialization.EnumMember(Value = "FILETIME")]
        Filetime = 12,
        [System.Runtime.Serialization.EnumMember(Value = "MultiLineText")]
        MultilineText = 13,
        [System.Runtime.Serialization.EnumMember(Value = "ACL")]
        Acl = 14,
        Binary = 15,
    }

    /// <summary>
    /// No member has the value 5, so casting 5 gives an unnamed value that ToString prints as "5".
    /// </summary>
    [NativeType("MF_ObjVerVersionType")]
    public enum ObjVerVersionType
    {
        Uninitialized = 0,
        Latest = 1,
        Any = 2,
        All = 3,
        Specific = 4,
        ValueListItem = 6,
        ObjectLevelReference = 7
    }

    [NativeType("MF_FileIDType")]
    public enum FileIdType
    {
        Uninitialized = 0,
        All = 1,
        Any = 2,
        Specific = 3
    }

    /// <summary>
    /// RealExtId serializes as "External", NoRealExtIdYet as "Internal" and ReducedWithRealExtId as
    /// "ExternalReduced". Unknown, Discarded and NotAvailable keep their member names.
    /// </summary>
    [NativeType("MF_ExtIDStatus")]
    public enum ExtIdStatus
    {
        Unknown = 0,
        [System.Runtime.Serialization.EnumMember(Value = "External")]
        RealExtId = 1,
        [System.Runtime.Serialization.EnumMember(Value = "Internal")]
        NoRealExtIdYet = 2,
        Discarded = 3,
        NotAvailable = 4,
        [System.Runtime.Serialization.EnumMember(Value = "ExternalReduced")]
        ReducedWithRealExtId = 5
    }

    /// <summary>
    /// Every value is explicit, from CheckedOut = 0 to HashValue = 16.
    /// </summary>
    [NativeType("MF_StatusType")]
    public enum StatusType
    {
        CheckedOut = 0,
        CheckedOutTo = 1,
        CheckedOutAt = 2,
        DocumentID = 3,
        DocumentVersionID = 4,
        Deleted = 5,
        ObjectType = 6,
        IsLatestCIOrInitialCOVersion = 7,
        ExtID = 8,
        LatestOrSpecific = 9,
        ObjectTypeAndID = 10,
        ObjectFlags = 11,
        OriginalVaultGUID = 12,
        OriginalObjectType = 13,
        OriginalObjectID = 14,
        OriginalObjectIDSegment = 15,
        HashValue = 16
    }

    /// <summary>
    /// Every value is explicit, from Uninitialized = 0 to MatchesBoolean = 20.
    /// </summary>
    [NativeType("MF_ConditionType")]
    public enum ConditionType
    {
        Uninitialized = 0,
        Equal = 1,
        NotEqual = 2,
        GreaterThan = 3,
        LessThan = 4,
        GreaterThanOrEqual = 5,
        LessThanOrEqual = 6,
        Contains = 7,
        DoesNotContain = 8,
        StartsWith = 9,
        DoesNotStartWith = 10,
        MatchesWildcardPattern = 11,
        DoesNotMatchWildcardPattern = 12,
        IsMissing = 13,
        IsNotMissing = 14,
        StartsWithAtWordBoundary = 15,
        ContainsAnyBitwise = 16,
        DoesNotContainAnyBitwise =17,
        MatchesAll =18,
        MatchesAny =19,
        MatchesBoolean =20
    }

    /// <summary>
    /// Every value is explicit, from Unknown = 0 to DocumentFolder = 7.
    /// </summary>
    [NativeType("MF_FolderType")]
    public enum FolderType
    {
        Unknown = 0,
        AnyFolder = 1,
        ViewFolder = 2,
        PropertyFolder = 3,
        TraditionalFolder = 4,
        SearchFolder = 5,
        ExternalViewFolder = 6,
        DocumentFolder = 7
    }

#pragma warning disable CS0419 // Ambiguous reference in cref attribute
    /// <summary>
    /// Allows a <see cref="ManagedType{S}"/> (any, native <see cref="NativeStructType{M}"/>) to be compared with some additional passed parameter (first item in a <see cref="MArrayType{M}"/> perhaps.
    /// </summary>
    /// <typeparam name="P">The type of additional parameter to pass along with trusty old object.</typeparam>
    internal interface IHasParametrizedComparison<P>
    {
        /// <summary>
        /// An Equals overload that takes an extra value of type P alongside the object being
        /// compared. Because the interface is internal, only this assembly, or one it grants
        /// InternalsVisibleTo, can name it.
        /// </summary>
        bool Equals(object obj, P param);
    }
#pragma warning restore CS0419 // Ambiguous reference in cref attribute

    /// <summary>
    /// Implementers must provide ObjID here and ExternalRepositoryID through the base interface.
    /// </summary>
    public interface IHasObjID : IHasExternalRepositoryID
    {
        ObjID ObjID { get; }
    }

    public interface IHasExternalRepositoryID
    {
        ExternalRepositoryID ExternalRepositoryID { get; }
    }
}
