using System.Diagnostics.CodeAnalysis;

namespace CyviRel.Aino
{
   /// <summary>
   /// VERSION_STRING, SEMVER_STRING and BRANCH must be edited together with the numeric constants,
   /// because the strings are not built from them.
   /// </summary>
   [ExcludeFromCodeCoverage]
   internal static class TopologicalVersion
   {
      // VERSION_STRING == release/<MAJOR>.<MINOR> == release/<MAJOR>.<MINOR>.<BUILD>.<PATCH> == release-<MAJOR>.<MINOR>.<BUILD>.<PATCH>
      // SEMVER_STRING == release/<MAJOR>.<MINOR> == release/<MAJOR>.<MINOR>.<BUILD> == release-<MAJOR>.<MINOR>.<BUILD>
      // BRANCH == VERSION_STRING == SEMVER_STRING
      public const int MAJOR = 26;  // Topological release <YY>
      /// <summary>
      /// For example, MAJOR 26 and MINOR 11 give branch "release/26.11".
      /// </summary>
      public const int MINOR = 11;  // Topological release <MM>
      public const int BUILD = 0;   // Sprint number
      public const int PATCH = 0;	// Patch number
      public const string VERSION_STRING = "26.11.0.0";
      public const string SEMVER_STRING = "26.11.0";
      public const string BRANCH = "release/26.11";
   }
}
