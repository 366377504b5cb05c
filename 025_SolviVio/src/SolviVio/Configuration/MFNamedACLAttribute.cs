/*
 * Attribute that marks a target as a named ACL reference; unlike the class and property
 * attributes, it does not set RefMember itself.
 */
using System;
using MFilesAPI;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that an Enum implementation is a MFNamedACLID
    /// </summary>
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    public class MFNamedACLAttribute
    : VaultElementReferenceAttribute
    {

        public MFNamedACLAttribute()
            : base()
        {
            AttributeType = typeof(NamedACL);
        }

        public override string ToString()
        {
            // Returns a fixed label that includes no member values.
            return "MFNamedACL()";
        }
    }
}
