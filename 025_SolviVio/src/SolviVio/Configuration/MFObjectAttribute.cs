using MFilesAPI;
using System;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that an Enum implementation identifies a Vault Object
    /// </summary>
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    public class MFObjectAttribute
    : VaultElementReferenceAttribute
    {
        /// <summary>
        /// Marks a reference to a single vault object, identified by an ObjID, rather than to a
        /// structure element.
        /// </summary>
        public MFObjectAttribute()
            : base()
        {
            AttributeType = typeof(ObjID);
        }

        public override string ToString()
        {
            return "MFObject()";
        }
    }
}
