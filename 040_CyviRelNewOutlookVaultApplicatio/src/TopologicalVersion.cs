using System.Diagnostics.CodeAnalysis;

namespace CyviRel.NewOutlook.VaultApplication
{
    // @formatter:off
    // _                  _
    // | |_ ___  _ __  ___ | | ___   __ _(_) ___ __ _| |
    // | __/ _ \| '_ \ / _ \| |/ _ \ / _` | |/ __/ _` | |
    // | || (_) | |_) | (_) | | (_) | (_| | | (_| (_| | |
    //  \__\___/| .__/ \___/|_|\___/ \__, |_|\___\__,_|_|
    //          |_|                     |_|
    // @formatter:on

    /// <summary>
    /// <para>Optional "topological" version scheme.</para>
    /// <para>If managed by build scripts, the values within should not be edited manually;
    /// prefer to use the build scripts capability to define the version number
    /// using a release definition.</para>
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static class TopologicalVersion
    {
        /// <summary>
        /// Build scripts may overwrite these values; VERSION_STRING and SEMVER_STRING must stay
        /// consistent with the numeric parts, for example 26.3.8.1.
        /// </summary>
        public const int MAJOR = 26;
        public const int MINOR = 3;
        public const int BUILD = 8;
        public const int PATCH = 1;
        public const string VERSION_STRING = "26.3.8.1";
        public const string SEMVER_STRING = "26.3.8-release-26.3-1";
        public const string BRANCH = "release/26.3";
    }
}
