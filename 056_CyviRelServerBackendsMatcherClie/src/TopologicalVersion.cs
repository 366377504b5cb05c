/*
 * Compile-time version constants: four numeric parts, their dotted text forms and a branch label.
 */
using System.Diagnostics.CodeAnalysis;

namespace CyviRel.ServerBackends.MatcherClient
{
	[ExcludeFromCodeCoverage]
	internal static class TopologicalVersion
	{
		public const int MAJOR = 22;
		public const int MINOR = 11;
		public const int BUILD = 4;
		public const int PATCH = 0;

		/// <summary>
		/// These strings are literals, not built from MAJOR through PATCH, so a version change must
		/// edit both.
		/// </summary>
		public const string VERSION_STRING = "22.11.4.0";
		public const string SEMVER_STRING = "22.11.4";
		public const string BRANCH = "stable";
	}
}
