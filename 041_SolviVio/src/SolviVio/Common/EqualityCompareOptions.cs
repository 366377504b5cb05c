namespace SolviVio.Common
{
    using System;

    /// <summary>
    /// Provides options to be used within <see cref="IExtendedObjectEqualityComparer{T}"/>.
    /// </summary>
    [Flags]
    public enum EqualityCompareOptions
    {
        /// <summary>
        /// Empty.
        /// </summary>
        None = 0,
        /// <summary>
        /// Default options.
        /// </summary>
        Default = 2,
        /// <summary>
        /// Ignore versions when comparing lookups.
        /// </summary>
        LookupIgnoreVersions = 1,
        /// <summary>
        /// Ignore the order of lookups.
        /// </summary>
        LookupsIgnoreOrder = 2,
        /// <summary>
        /// Compare text case sensitively.
        /// </summary>
        TextCaseSensitive = 4
    }
}
