/*
 * Holds the version parts, the full and short version strings and the branch name as compile-time
 * constants. The strings repeat the numeric parts.
 */
using System.Diagnostics.CodeAnalysis;

namespace CyviRel.Discovery
{
   [ExcludeFromCodeCoverage]
#pragma warning disable CS1591
   internal static class TopologicalVersion
   {
      public const int MAJOR = 26;
      public const int MINOR = 8;
      public const int BUILD = 2;
      public const int PATCH = 0;

      public const string VERSION_STRING = "26.8.2.0";

      public const string SEMVER_STRING = "26.8.2";

      public const string BRANCH = "main";
   }
#pragma warning restore CS1591
}
