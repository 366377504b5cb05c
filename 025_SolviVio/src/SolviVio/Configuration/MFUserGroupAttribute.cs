using System;
using MFilesAPI;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that an Enum implementation is a MFUserGroupID
    /// </summary>
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    public class MFUserGroupAttribute
        : VaultElementReferenceAttribute
    {
        public MFUserGroupAttribute()
            : base()
        {
            // With no member name, the enum value itself is the reference.
            RefMember = null; // Default to the enum value
            // A user group in the vault.
            AttributeType = typeof(UserGroup);
        }
    }
}
