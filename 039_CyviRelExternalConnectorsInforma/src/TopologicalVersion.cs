namespace CyviRel.ExternalConnectors.InformationExtractor.Shared
{
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	static internal class TopologicalVersion
	{
		/// <summary>
		/// Topological version, first octet.
		/// </summary>
		public const int MAJOR = 0;
		/// <summary>
		/// Topological version, second octet.
		/// </summary>
		public const int MINOR = 0;
		/// <summary>
		/// Build number, third octet.
		/// </summary>
		public const int BUILD = 1;
		/// <summary>
		/// Topological version, fourth octet.
		/// </summary>
		public const int PATCH = 0;

		/// <summary>
		/// Topological version.
		/// </summary>
		public const string VERSION_STRING = "0.0.1.0";
		/// <summary>
		/// Same as assembly version, but has expression for standard SemVer major-minor-patch.
		/// </summary>
		public const string SEMVER_STRING = "0.0.1";
		/// <summary>
		/// Name of the source control branch this assembly was built on.
		/// </summary>
		public const string BRANCH = "HEAD";
	}
}
