/*
 * Holds build version parts as compile-time constants, which are embedded into the code that uses
 * them.
 */
using System.Diagnostics.CodeAnalysis;

namespace CyviRel.ServerBackends.Common {
    [ExcludeFromCodeCoverage]
    internal static class TopologicalVersion {
        public const int MAJOR = 26;

        public const int MINOR = 6;

        public const int BUILD = 9;

        public const int PATCH = 0;

        /// <summary>
        /// Must match MAJOR.MINOR.BUILD.PATCH; SEMVER_STRING below drops PATCH, so all three need
        /// changing together.
        /// </summary>
        public const string VERSION_STRING = "26.6.9.0";

        public const string SEMVER_STRING = "26.6.9";

        public const string BRANCH = "main";
    }
}
