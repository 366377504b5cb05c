using System.Diagnostics.CodeAnalysis;

namespace CyviRel.ExternalConnectors.SmartClassifier
{
	/// <summary>
	/// App version constants rewritten by the build; edits by hand are overwritten.
	/// </summary>
	[ExcludeFromCodeCoverage]
	internal static class TopologicalVersion
	{
		// NOTE: These are the version of the APP - not the NuGet DLLs.
		#region The below are automatically incremented as part of the build process.
		public const int MAJOR = 25;
		public const int MINOR = 4;
		public const int BUILD = 1;
		public const int PATCH = 0;

		public const string VERSION_STRING = "25.4.1.0";
		public const string SEMVER_STRING = "25.4.1";
		public const string BRANCH = "main";
		#endregion
	}
}
