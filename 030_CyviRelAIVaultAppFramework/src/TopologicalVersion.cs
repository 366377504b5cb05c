/*
 * Fixes the framework version as constants, both as separate numeric parts and as preformatted
 * strings. The strings are not derived from the parts, so they must be kept in step by hand.
 */
using System.Diagnostics.CodeAnalysis;

namespace CyviRel.AIVaultAppFramework
{
    [ExcludeFromCodeCoverage]
    internal static class TopologicalVersion
    {
        public const int MAJOR = 26;
        public const int MINOR = 1;
        public const int BUILD = 0;
        public const int PATCH = 0;
        public const string VERSION_STRING = "26.1.0.0"; // excluding any build number
        public const string SEMVER_STRING = "26.1.0";
        public const string BRANCH = "main";
    }
}
