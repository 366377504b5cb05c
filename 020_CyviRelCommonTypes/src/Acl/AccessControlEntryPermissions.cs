/*
 * Declares the flag enums and plain enums that describe access-control entries and the rights they
 * grant. AccessControlEntryPermissions packs a Defined bit and an Allowed bit for each right, and
 * each group of rights starts again at bit 0x1. ObjectAccess, ObjectTypeAccess and
 * PropertyDefAccess use one bit per right.
 */
using CyviRel.Common.Types.Attributes;
using System;

namespace CyviRel.Common.Types.Acl
{
    #region Enums
    /// <summary>
    /// Members with different prefixes share values: CommonReadDefined, StateMoveInDefined and
    /// AclComponentOverridingDefined are all 0x1. A raw value therefore does not show which group
    /// it belongs to. Enum.ToString may print the name of any member that has that value.
    /// </summary>
    [Flags]
    [NativeType("M_ACE_RIGHTS", IsEnum = true)]
    public enum AccessControlEntryPermissions
    {
        None = 0,
        CommonReadDefined = 0x00000001,
        CommonReadAllowed = 0x00000002,
        CommonEditDefined = 0x00000004,
        CommonEditAllowed = 0x00000008,
        CommonChangeSecurityDefined = 0x00000010,
        CommonChangeSecurityAllowed = 0x00000020,
        CommonDeleteDefined = 0x00000040,
        CommonDeleteAllowed = 0x00000080,
        CommonAttachObjectsDefined = 0x00000100,
        CommonAttachObjectsAllowed = 0x00000200,
        StateMoveInDefined = 0x00000001,
        StateMoveInAllowed = 0x00000002,
        StateMoveOutDefined = 0x00000004,
        StateMoveOutAllowed = 0x00000008,
        StateTransitionCauseTransitionDefined = 0x00000001,
        StateTransitionCauseTransitionAllowed = 0x00000002,
        ObjectTypeSeeNameDefined = 0x00000001,
        ObjectTypeSeeNameAllowed = 0x00000002,
        ObjectTypeAddNewItemsDefined = 0x00000004,
        ObjectTypeAddNewItemsAllowed = 0x00000008,
        PropertyDefSeePropertyDefDefined = 0x00000001,
        PropertyDefSeePropertyDefAllowed = 0x00000002,
        PropertyDefEditValuesDefDefined = 0x00000004,
        PropertyDefEditValuesAllowed = 0x00000008,
        AclComponentOverridingDefined = 0x00000001,
        AclComponentOverridingAllowed = 0x00000002
    }
    #endregion

    #region Friendly Enums

    [NativeType("MF_AccessControlSubjectType")]
    public enum AccessControlEntrySubjectType
    {
        Unknown = 0,
        User = 1,
        Group = 2,
        PseudoUser = 3,
    }

    /// <summary>
    /// This enum has no NativeTypeAttribute, and neither does AccessControlType.
    /// NativeTypeAttribute.GetForType throws InvalidOperationException for both.
    /// </summary>
    public enum AccessControlPermission
    {
        Undefined = 0,
        Allowed = 1,
        Denied = 2,
    }

    public enum AccessControlType
    {
        Common = 0,
        State = 1,
        StateTransition = 2,
        ObjectType = 3,
        PropertyDef = 4,
        AclComponent = 5
    }

    [NativeType("OBJECTACCESS")]
    [Flags]
    public enum ObjectAccess
    {
        None = 0,
        Read = 0x00000001,
        Edit = 0x00000002,
        ChangeSecurity = 0x00000004,
        Delete = 0x00000008,
        AttachObjects = 0x00000010,
        /// <summary>
        /// 0x0F is Read | Edit | ChangeSecurity | Delete (1 + 2 + 4 + 8). AttachObjects, at 0x10,
        /// lies outside it.
        /// </summary>
        FullControl = 0x0000000F,
    }


    [NativeType("OBJECTTYPEACCESS")]
    [Flags]
    public enum ObjectTypeAccess
    {
        None = 0,
        SeeName = 0x00000001,
        AddNewItems = 0x00000002,
        FullControl = 0x00000003,
    }

    [NativeType("PROPDEFACCESS")]
    [Flags]
    public enum PropertyDefAccess
    {
        None = 0,
        See = 0x00000001,
        EditValues = 0x00000002,
        FullControl = 0x00000003,
    }

    #endregion
}
