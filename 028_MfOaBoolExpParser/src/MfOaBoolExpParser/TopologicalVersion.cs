/*
 * Version constants for the library; the dotted strings repeat the numeric parts, so they must be
 * changed together.
 */
using System.Diagnostics.CodeAnalysis;

namespace MfOaBoolExpParser
{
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
