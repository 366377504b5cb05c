using Microsoft.Win32;

namespace CyviRel.Common
{
	/// <summary>
	/// Reads values from the registry. Under Mono the registry is kept in files, so the host (or
	/// an install step) writes the keys read here.
	/// </summary>
	internal static class RegistryHelper
	{
		public const RegistryHive HKEY_LOCAL_MACHINE = RegistryHive.LocalMachine;

		public enum enumRegistryAccessFlags
		{
			/// <summary>Read access to the 64-bit view of the registry.</summary>
			REG_ACCESS_READ_SAM_64
		}

		/// <summary>
		/// Reads the named value under the key path of the hive. A missing key or value gives null.
		/// </summary>
		public static RegValue ReadRegValue(RegistryHive hive, enumRegistryAccessFlags flags, string path, string valueName)
		{
			using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
			using (var key = root.OpenSubKey(path))
			{
				if (key == null || key.GetValue(valueName) == null)
					return null;
				return new RegValue(key.GetValue(valueName), key.GetValueKind(valueName));
			}
		}

		public class RegValue
		{
			private readonly object value;

			public RegValue(object value, RegistryValueKind valueKind)
			{
				this.value = value;
				ValueKind = valueKind;
			}

			public RegistryValueKind ValueKind { get; }

			public object GetValue()
			{
				return this.value;
			}
		}
	}
}
