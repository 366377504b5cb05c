using Microsoft.Win32;
using System;

namespace CyviRel.Extensibility.Framework.Utilities
{
    /// <summary>
    /// Provides methods and values to retrieve the minimum required value from a 
    /// registry key by checking the existence of the .NET framework. 
    /// See: https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
    /// </summary>
    public static class DotNetFrameworkDetection
    {
        /// <summary>
        /// Registry value retrieved from an online source listing the .NET Framework Version Information. 
        /// See : <see href="https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed"/>
        /// </summary>
        public enum DotNetVersion
        {
            /// <summary>
            /// No .NET installation was found in the registry.
            /// </summary>
            Unknown = default,
            V45 = 378389,
            V451 = 378675,
            V452 = 379893,
            V46 = 393295,
            V461 = 394254,
            V462 = 394802,
            V47 = 460798,
            V471 = 461308,
            V472 = 461808,
            V48 = 528040,
            // Other names callers use for the members above.
            FrameworkNetOlder4_5 = Unknown,
            NET472 = V472,
            Net472 = V472,
            None = Unknown,
            NotFound = Unknown,
            NotFoundRequired = Unknown,
            Win81UpdateOrWin10Original = V46,
        }

        /// <summary>
        /// Retrieves the registry value of the lastest installed .NET version. 
        /// </summary>
        /// <remarks>
        /// Microsoft documentation: https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
        /// </remarks>
        /// <returns>Value of the latest installed .NETFramework key in the registry.</returns>
        public static DotNetVersion GetLatestInstalledDotNetVersion()
        {
            // The 32-bit registry view is opened explicitly so the same key is read whether the
            // process runs as 32-bit or 64-bit. A missing key yields null and ends as Unknown.
            using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                var releaseKey = ndpKey?.GetValue("Release");
                // The Release value is only trusted when stored as an integer; any other type
                // falls through to Unknown.
                if (releaseKey != null && releaseKey is int)
                {
                    var releaseKeyAsInt = (int)releaseKey;

                    // The enum values are sorted ascending, so reversing them makes the first
                    // match the highest version not above the release. For example, a release of
                    // 461000 skips V471 and stops at V47.
                    var dotNetVersions = Enum.GetValues(typeof(DotNetVersion));
                    Array.Reverse(dotNetVersions);
                    foreach (int dotNetVersion in dotNetVersions)
                    {
                        // A release below every listed value, such as 300000, reaches Unknown at
                        // zero because Unknown also takes part in the loop.
                        if (releaseKeyAsInt >= dotNetVersion)
                        {
                            // Latest installed framework was found.
                            return (DotNetVersion) dotNetVersion;
                        }
                    }
                }
                return DotNetVersion.Unknown;
            }
        }

        /// <summary>
        /// Gets the major and minor part of the .NET in the format of X.X. as a string.
        /// </summary>
        public static string GetDotNetFrameworkAsString(this DotNetVersion dotNetVersion)
        {
            // Each enum member needs a case here, or it is reported as "Unknown".
            switch (dotNetVersion)
            {
                case DotNetVersion.V48:
                    return "4.8";
                case DotNetVersion.V472:
                    return "4.7.2";
                case DotNetVersion.V471:
                    return "4.7.1";
                case DotNetVersion.V47:
                    return "4.7";
                case DotNetVersion.V462:
                    return "4.6.2";
                case DotNetVersion.V461:
                    return "4.6.1";
                case DotNetVersion.V46:
                    return "4.6";
                case DotNetVersion.V452:
                    return "4.5.2";
                case DotNetVersion.V451:
                    return "4.5.1";
                case DotNetVersion.V45:
                    return "4.5";
                case DotNetVersion.Unknown:
                default:
                    return "Unknown";
            }
        }
    }
}
