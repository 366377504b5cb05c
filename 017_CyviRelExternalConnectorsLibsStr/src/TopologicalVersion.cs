/*
 * Holds version numbers and a branch name as compile-time constants, excluded from code coverage.
 */
using System.Diagnostics.CodeAnalysis;

namespace CyviRel.ExternalConnectors.Libs.StringUtilities
{
    [ExcludeFromCodeCoverage]
    internal static class TopologicalVersion
    {
        public const int MAJOR = 25;
        public const int MINOR = 12;
        public const int BUILD = 7;
        public const int PATCH = 0;

        /// <summary>
        /// These strings are not built from the numeric constants above, so any version change must
        /// update both by hand.
        /// </summary>
        public const string VERSION_STRING = "25.12.7.0";
        public const string SEMVER_STRING = "25.12.7";
        public const string BRANCH = "main";
    }
}
