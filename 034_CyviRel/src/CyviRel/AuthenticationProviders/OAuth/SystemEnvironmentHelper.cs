/*
 * Reads values from the local machine registry and catches every exception, so callers get a
 * fallback value instead of an error. One method compares the OS build number with 22000, one
 * returns a named string value from the 64-bit view, and one picks the highest version-named
 * subkey under a fixed key.
 */
using Microsoft.Win32;
using System;

namespace CyviRel.AuthenticationProviders.OAuth
{
	internal static class SystemEnvironmentHelper
	{
		public static bool IsWindows11OrLater()
		{
			try
			{
				// Opens the key in the process's default registry view; if the key is missing, key
				// is null and the method returns false.
				using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
				{
					var buildNumberObj = key?.GetValue("CurrentBuildNumber");
					// The build number is parsed from text, so "22631" gives true and "19045"
					// gives false.
					if (buildNumberObj != null && long.TryParse(buildNumberObj.ToString(), out var buildNumber))
					{
						return buildNumber >= 22000;
					}
				}
			}
			catch
			{
				// Ignore any errors
			}
			return false;
		}

		public static string ReadLocalMachine64StringValue(string subKeyPath, string valueName)
		{
			try
			{
				using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				using (var subKey = baseKey.OpenSubKey(subKeyPath))
				{
					if (subKey == null)
						return null;

					object value = subKey.GetValue(valueName, null);
					// Only values of kind String are returned, so an expandable or numeric value
					// gives null.
					if (value != null && subKey.GetValueKind(valueName) == RegistryValueKind.String)
						return (string)value;
				}
			}
			catch
			{
				// Ignore errors
			}

			return null;
		}

		public static string GetInstalledCyviRelVersion()
		{
			try
			{
				using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				using (var cyvirelKey = baseKey.OpenSubKey(@"SOFTWARE\Motive\M-Files"))
				{
					if (cyvirelKey != null)
					{
						Version highestVersion = null;
						string highestVersionString = null;
						// Subkey names are compared as Version objects rather than strings, so
						// "10.0" beats "9.5", and names that do not parse as versions are skipped.
						foreach (var subKeyName in cyvirelKey.GetSubKeyNames())
						{
							if (Version.TryParse(subKeyName, out var version))
							{
								if (highestVersion == null || version > highestVersion)
								{
									highestVersion = version;
									highestVersionString = subKeyName;
								}
							}
						}
						if (highestVersionString != null)
							return highestVersionString;
					}
				}
			}
			catch
			{
				// Ignore errors
			}
			// Returned when the key is absent, has no version-named subkeys, or reading it throws.
			return "26.8.16219.0";
		}
	}
}
