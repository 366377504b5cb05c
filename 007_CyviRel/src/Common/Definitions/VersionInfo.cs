using System;

namespace CyviRel.Common.Definitions
{
	/// \\defgroup CommonClasses Common classes
	/// \\brief Common classes.
	/// \ingroup CommonLevel0
	/// \{
	/// \defgroup Version VersionInfo & Bindings
	/// \defgroup Bindings Bindings & Products
	/// \defgroup VersionInfo VersionInfo
	/// \ingroup Version
	/// \brief VersionInfo...
	/// \{
	public class VersionInfo
	{
		/// \brief Major version number
		public const int M_MAJOR_VERSION		=	23;
		/// \brief Minor version number
		public const int M_MINOR_VERSION		=	11;
		/// \brief Build number
		public const int M_BUILD_NUMBER			=	13168;
		/// Patch number
		public const int M_PATCH_NUMBER			=	7;

		/// \brief Version number (M_MAJOR_VERSION.M_MINOR_VERSION.M_BUILD_NUMBER.M_PATCH_NUMBER)
		public const string M_VERSION_STRING	=	"23.11.13168.7";
		/// \brief Version number with different delimiter (M_MAJOR_VERSION.M_MINOR_VERSION.M_BUILD_NUMBER.M_PATCH_NUMBER)
		/// \ingroup NuGets
		public const string M_VERSION_STRING_WITH_UNDERSCORES = "23_11_13168_7";

		/// \brief Comments for version information
		public const string M_VERSION_INFO_COMMENTS			= "";
		/// \brief Version information company name
		public const string M_VERSION_INFO_COMPANY_NAME		= "M-Files Corporation";
		/// \brief Version information legal copyright
		public const string M_VERSION_INFO_LEGAL_COPYRIGHT	= "Copyright M-Files Corporation";
		/// \brief Version information legal trademark
		public const string M_VERSION_INFO_LEGAL_TRADEMARKS	= "M-Files is a registered trademark of M-Files Corporation.";
		/// \brief Version information private build version
		public const string M_VERSION_INFO_PRIVATE_BUILD	= "";
		/// \brief Product name
		public const string M_VERSION_INFO_PRODUCT_NAME		= "M-Files";
		/// \brief Special build version
		public const string M_VERSION_INFO_SPECIAL_BUILD	= "";
	} 
	/// \\}
	/// \\}
}
