/*
 * Holds fixed version constants for the history extractor library: four numeric parts, a full and
 * a three-part version string, and a branch label.
 */
namespace CyviRel.ExternalConnectors.Libs.HistoryExtractor
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class TopologicalVersion
    {
        public const int MAJOR = 24;
        public const int MINOR = 12;
        public const int BUILD = 2;
        public const int PATCH = 0;
        public const string VERSION_STRING = "24.12.2.0";
        public const string SEMVER_STRING = "24.12.2";
        public const string BRANCH = "HEAD";
    }
}
