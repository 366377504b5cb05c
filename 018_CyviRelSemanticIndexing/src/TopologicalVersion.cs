using System.Diagnostics.CodeAnalysis;

namespace CyviRel.SemanticIndexing
{
    /// <summary>
    /// Constants are compile-time, so other assemblies that read them keep the value they were
    /// built with.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static class TopologicalVersion
    {
        /// <summary>
        /// Gets the current 'major' version of the package.
        /// </summary>
        public const int MAJOR = 25;

        /// <summary>
        /// Gets the current 'minor'/'sub' version of the package.
        /// </summary>
        public const int MINOR = 12;

        /// <summary>
        /// Gets the current 'build'/'point' version of the package.
        /// </summary>
        public const int BUILD = 1;

        /// <summary>
        /// Gets the currently unused 'private' version of the package.
        /// </summary>
        public const int PATCH = 0;

        /// <summary>
        /// Gets the current version string of the package.
        /// </summary>
        public const string VERSION_STRING = "25.12.1.0";

        /// <summary>
        /// Gets the current semantic version-compatible version string of the package.
        /// </summary>
        public const string SEMVER_STRING = "25.12.1";

        /// <summary>
        /// Get the current build branch of the package.
        /// </summary>
        public const string BRANCH = "main";
    }
}
