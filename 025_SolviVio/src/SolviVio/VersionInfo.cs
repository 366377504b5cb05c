/*
 * Holds the build's version numbers and product metadata as compile-time constants. Other code
 * reads them as fixed values, and any code that references them gets a copy at compile time.
 */
namespace SolviVio
{
	internal class VersionInfo
	{
		public const int      MAJOR_VERSION          = 2;
		public const int      MINOR_VERSION          = 2;
		public const int      BUILD_NUMBER           = 577;
		public const int      PATCH_NUMBER           = 0;
		/// <summary>
		/// The string is joined from literals, not from the integer fields above, so a version
		/// change must edit both places to keep them matching.
		/// </summary>
		public const string   VERSION_STRING         = "2." + "2." + "577" + ".0";
		/// <summary>
		/// Uses the same four parts as VERSION_STRING, joined by underscores.
		/// </summary>
		public const string   VERSION_STRING_WITH_UNDERSCORES = "2" + "_2" + "_577" + "_0";
		public const string   COMMENTS               = "";
		public const string   COMPANY_NAME           = "M-Files Corporation";
		public const string   LEGAL_COPYRIGHT        = "Copyright M-Files Corporation";
		public const string   LEGAL_TRADEMARKS       = "M-Files is a registered trademark of M-Files Corporation.";
		public const string   PRIVATE_BUILD          = "";
		public const string   PRODUCT_NAME           = "M-Files Vault Application Framework";
		public const string   SPECIAL_BUILD          = "";
	}
}
