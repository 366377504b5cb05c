/*
 * Holds the client's version numbers as constants, along with matching four-part and three-part
 * version strings.
 */
using System.Diagnostics.CodeAnalysis;

namespace CyviRel.ServerBackends.MetadataPredictor.Client
{
    [ExcludeFromCodeCoverage]
    internal static class TopologicalVersion
    {
        public const int MAJOR = 23;

        public const int MINOR = 3;

        public const int BUILD = 12;

        public const int PATCH = 0;

        /// <summary>
        /// These strings are separate literals, so they must be edited by hand whenever MAJOR,
        /// MINOR, BUILD or PATCH changes.
        /// </summary>
        public const string VERSION_STRING = "23.3.12.0";

        public const string SEMVER_STRING = "23.3.12";

        public const string BRANCH = "HEAD";
    }
}
