using System;

namespace SolviVio
{
	/// <summary>
	/// Contains the file versioning information.
	/// </summary>
	internal class VersionInfo
	{
      /// <summary>
      /// Represents the major version.
      /// </summary>
      public const int MAJOR_VERSION = 2;

      /// <summary>
      /// Represents the minor version.
      /// </summary>
      public const int MINOR_VERSION = 2;

      /// <summary>
      /// Represents the build number.
      /// </summary>
      public const int BUILD_NUMBER = 569;

      /// <summary>
      /// Represents the patch number.
      /// </summary>
      public const int PATCH_NUMBER = 0;

      /// <summary>
      /// Represents the version string.
      /// </summary>
      public const String VERSION_STRING = "2.2.569.0";

      /// <summary>
      /// Represents the version string with underscores.
      /// </summary>
      public const String VERSION_STRING_WITH_UNDERSCORES = "2_2_569_0";

      /// <summary>
      /// Assembly comments.
      /// </summary>
      public const String COMMENTS = "";

      /// <summary>
      /// Assembly company name.
      /// </summary>
      public const String COMPANY_NAME = "M-Files Corporation";

      /// <summary>
      /// Assembly legal copyright.
      /// </summary>
      public const String LEGAL_COPYRIGHT = "Copyright M-Files Corporation";

      /// <summary>
      /// Assembly legal trademarks.
      /// </summary>
      public const String LEGAL_TRADEMARKS = "M-Files is a registered trademark of M-Files Corporation.";

      /// <summary>
      /// Private build text.
      /// </summary>
      public const String PRIVATE_BUILD = "";

      /// <summary>
      /// Assembly product name.
      /// </summary>
      public const String PRODUCT_NAME = "M-Files Vault Application Framework";

      /// <summary>
      /// Special build text.
      /// </summary>
      public const String SPECIAL_BUILD = "";
	}
}
