using System;
using Microsoft.Win32;

namespace SolviVio.Common
{
	/// <summary>
	/// Reads values from the registry.
	/// </summary>
	public static class RegistryHelper
	{
		/// <summary>
		/// The local machine hive.
		/// </summary>
		public static readonly RegistryHive HKEY_LOCAL_MACHINE = RegistryHive.LocalMachine;

		/// <summary>
		/// Which registry view is read.
		/// </summary>
		public enum RegistryAccessFlags
		{
			/// <summary> The view native to the operating system. </summary>
			SystemNative,
			/// <summary> The 32-bit view. </summary>
			Registry32Bit,
			/// <summary> The 64-bit view. </summary>
			Registry64Bit,
			// Other names callers use for the members above.
			Read = SystemNative
		}

		/// <summary>
		/// A value read from the registry.
		/// </summary>
		public class RegValue
		{
			private readonly object value;

			internal RegValue(object value)
			{
				this.value = value;
			}

			/// <summary>
			/// The value's data.
			/// </summary>
			public object GetValue()
			{
				return this.value;
			}
		}

		/// <summary>
		/// Reads a value; returns null when the key or the value is missing.
		/// </summary>
		public static RegValue ReadRegValue(RegistryHive hive, RegistryAccessFlags flags, string keyPath, string valueName)
		{
			var view = flags == RegistryAccessFlags.Registry32Bit ? RegistryView.Registry32
				: flags == RegistryAccessFlags.Registry64Bit ? RegistryView.Registry64
				: RegistryView.Default;
			using (var root = RegistryKey.OpenBaseKey(hive, view))
			using (var key = root.OpenSubKey(keyPath, false))
			{
				if (key == null)
					return null;
				var value = key.GetValue(valueName);
				return value == null ? null : new RegValue(value);
			}
		}
	}
}
