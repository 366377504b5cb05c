using System.Diagnostics.CodeAnalysis;

namespace CyviRel.ServerBackends.Common.Model
{
    /// <summary>
    /// Topological version numbering for this assembly.
    /// </summary>
    /// <remarks>
    /// The versions come from the common sitecore_config.json, with the "branch" field denoting the source branch.
    /// </remarks>
    [ExcludeFromCodeCoverage]
    internal static class TopologicalVersion
    {
        /// <summary>
        /// Denotes a major change to underlying classes and/or technologies.
        /// May contain breaking changes. May change the format of the used interfaces.
        /// Denotes a large milestone that may provide breaking changes, new functionality and/or performance improvements.
        /// </summary>
        public const int MAJOR = 25;
        /// <summary>
        /// A significant version that may contain breaking changes and new functionality, though the core of the API is likely to remain. 
        /// Can also be used to indicate significant changes to used technologies (e.g. updates to a used library).
        /// </summary>
        public const int MINOR = 12;
        /// <summary>
        /// Micro version that can be used to indicate smaller changes such as bug fixes or low-risk additions.
        /// Reserved for EnterpriseSearchService usage and should not used by any extensions.
        /// </summary>
        public const int BUILD = 7;
        /// <summary>
        /// Build -specific, used for emergency fixes, temporary versions for experimental features, or such.
        /// Reserved for EnterpriseSearchService usage and should not used by any extensions.
        /// </summary>
        public const int PATCH = 0;
        /// <summary>
        /// Version number as a string.
        /// </summary>
        public const string VERSION_STRING = "25.12.7.0";
        /// <summary>
        /// Semantic production version as a string.
        /// </summary>
        public const string SEMVER_STRING = "25.12.7";
        /// <summary>
        /// The Git branch that the extension is built from. 
        /// Only present in the main version model .cs and the version.rc file.
        /// </summary>
        /// <remarks>
        /// Values other than "main" might affect some validation layers.
        /// </remarks>
        public const string BRANCH = "main";
    }
}
