namespace SolviVio
{
	/// <summary>
	/// Version number information.
	/// </summary>
	internal class VersionInfo
	{
		/// <summary>
		/// The first part of the major.minor.build.patch version numbering.
		/// </summary>
		public const int MAJOR_VERSION = 2;

		/// <summary>
		/// The second part of the major.minor.build.patch version numbering.
		/// </summary>
		public const int MINOR_VERSION = 2;

		/// <summary>
		/// The third part of the major.minor.build.patch version numbering.
		/// </summary>
		public const int BUILD_NUMBER = 564;

		/// <summary>
		/// The fourth part of the major.minor.build.patch version numbering.
		/// </summary>
		public const int PATCH_NUMBER = 0;

		/// <summary>
		/// The version information for the VAF project.
		/// </summary>
		public const string VERSION_STRING = "2.2.564.0";

		/// <summary>
		/// The version information for the VAF project with underscore characters for use as
		/// a substitute for the period.
		/// </summary>
		public const string VERSION_STRING_WITH_UNDERSCORES = "2_2_564_0";


		// Assembly information.
		public const string COMMENTS = "";
		/// <summary>
		/// These values are compile-time constants, so they are copied into every assembly that
		/// references them. Changing them takes effect only after the referencing assemblies are
		/// rebuilt. The version strings above must be kept in step with the four numeric parts by
		/// hand.
		/// </summary>
		public const string COMPANY_NAME = "M-Files Corporation";
		public const string LEGAL_COPYRIGHT = "Copyright M-Files Corporation";
		public const string LEGAL_TRADEMARKS = "M-Files is a registered trademark of M-Files Corporation.";
		/// <summary>
		/// An empty string here leaves the corresponding assembly detail blank rather than absent.
		/// </summary>
		public const string PRIVATE_BUILD = "";
		public const string PRODUCT_NAME = "M-Files Vault Application Framework";
		public const string SPECIAL_BUILD = "";
	}
}
