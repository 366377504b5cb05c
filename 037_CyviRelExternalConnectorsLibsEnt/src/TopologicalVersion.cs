#pragma warning disable // Non-controlled file, no warning fixing

using System.Diagnostics.CodeAnalysis;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors
{
    /// <summary>
    /// Build version constants; they do not affect extraction.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static class TopologicalVersion
    {
        public const int MAJOR = 25;
        public const int MINOR = 12;
        public const int BUILD = 7;
        public const int PATCH = 0;
        public const string VERSION_STRING = "25.12.7.0";
        public const string SEMVER_STRING = "25.12.7";
        public const string BRANCH = "main";
    }
}
