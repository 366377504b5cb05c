using MFilesAPI;
using System;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that a field or property should not undergo validation
    /// </summary>
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = false)
    ]
    public class MFSkipAttribute
    : VaultElementReferenceAttribute
    {
        /// <summary>
        /// Carries no data; its presence alone excludes the member from validation. AllowMultiple
        /// is false, so it appears at most once.
        /// </summary>
        public MFSkipAttribute()
            : base()
        {
        }
    }
}
