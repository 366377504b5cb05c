using Microsoft.Win32;

namespace CyviRel.Common
{
    /// <summary>
    /// Reads values from the registry. Under Mono the registry is kept in files, so the install
    /// step (or the host) writes the keys read here.
    /// </summary>
    internal static class RegistryHelper
    {
        public const RegistryHive HKEY_LOCAL_MACHINE = RegistryHive.LocalMachine;

        public enum enumRegistryAccessFlags
        {
            Registry64Bit
        }

        /// <summary>
        /// Reads the named value under the key path of the hive. A missing key or value gives a
        /// value of null.
        /// </summary>
        public static RegValue ReadRegValue(RegistryHive hive, enumRegistryAccessFlags flags, string path, string valueName)
        {
            using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (var key = root.OpenSubKey(path))
            {
                return new RegValue(key == null ? null : key.GetValue(valueName));
            }
        }

        public class RegValue
        {
            private readonly object value;

            public RegValue(object value)
            {
                this.value = value;
            }

            public object GetValue()
            {
                return this.value;
            }
        }
    }
}
