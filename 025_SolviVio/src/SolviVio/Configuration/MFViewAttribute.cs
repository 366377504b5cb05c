using System;
using MFilesAPI;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that an Enum implementation is a MFViewID
    /// </summary>
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    public class MFViewAttribute
        : VaultElementReferenceAttribute
    {
        public MFViewAttribute()
            : base()
        {
            // With no member name, the enum value itself is the reference.
            RefMember = null; // Default to the enum value
            AttributeType = typeof(View);
        }
    }
}
