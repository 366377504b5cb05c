using System;
using System.Runtime.Serialization;
using MFilesAPI;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that an Enum implementation is a MFClassGroupID
    /// </summary>
    [Serializable()]
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    [DataContract()]
    public class MFClassGroupAttribute
        : VaultElementReferenceAttribute
    {
        public MFClassGroupAttribute()
            : base()
        {
            // With no member name, the enum value itself is the reference.
            RefMember = null; // Default to the enum value
            // Only the element kind is set here; how it is looked up is left to the base class.
            AttributeType = typeof(ClassGroup);
        }
    }
}
