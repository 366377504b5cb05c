using MFilesAPI;
using System;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that an Enum implementation is a MFObjTypeID
    /// </summary>
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    public class MFObjTypeAttribute
        : VaultElementReferenceAttribute
    {
        /// <summary>
        /// RefMember is left as the base class sets it; only the element kind is given.
        /// </summary>
        public MFObjTypeAttribute()
            : base()
        {
            // Both MFObjType and MFValueList use ObjType as the element kind.
            AttributeType = typeof(ObjType);
        }
    }
}
