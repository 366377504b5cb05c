using System.Diagnostics.CodeAnalysis;

namespace CyviRel.BatchProcessor
{
	/// <summary>
	/// Holds only constants, so there is nothing in it for tests to cover.
	/// </summary>
	[ExcludeFromCodeCoverage]
	static class TopologicalVersion
	{
		/// <summary>
		/// The semantic major component of the version ID as integers.
		/// </summary>
		public const int MAJOR = 26;
		/// <summary>
		/// The semantic minor component of the version ID as integers.
		/// </summary>
		public const int MINOR = 11;
		/// <summary>
		/// The semantic build component of the version ID as integers.
		/// </summary>
		
		public const int BUILD = 0;
		/// <summary>
		/// The semantic patch component of the version ID as integers.
		/// </summary>
		public const int PATCH = 0;

		/// <summary>
		/// The version ID as a string in form <c>MAJOR.MINOR.BUILD.PATCH</c>.
		/// </summary>
		public const string VERSION_STRING = "26.11.0.0";

		/// <summary>
		/// The semantic version ID as a string in form <c>MAJOR.MINOR.BUILD</c>.
		/// </summary>
		public const string SEMVER_STRING = "26.11.0";

		/// <summary>
		/// The name of the branch this version was compiled on.
		/// This was <c>release/26.11</c> during compilation.
		/// </summary>
		public const string BRANCH = "release/26.11";
	}
}
