/*
 * Turns a hexadecimal digest string into two 64-bit integers. Its first 32 hex digits become 16
 * bytes; bytes 0–7 form low and bytes 8–15 form high, in the machine's byte order through
 * BitConverter.
 */
using System;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components
{
    public static class HashUtilities
    {
        private const int HashLength = 32;
	    private static byte[] GetHexStringAsBytes(string hexString)
        {
            byte[] result = new byte[hexString.Length / 2];
            for (int i = 0; i < hexString.Length; i += 2)
            {
                result[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            }

            return result;
        }

        /// <summary>
        /// Splits a hash string of HashLength hex digits into its lower and higher 64-bit halves.
        /// </summary>
        public static void ConvertHash(string hash, out long low, out long high)
        {
            // Characters past the first 32 are ignored, and a shorter string makes Substring
            // throw.
            byte[] bytes = GetHexStringAsBytes(hash.Substring(0, HashLength));
            low = BitConverter.ToInt64(bytes, 0);
            high = BitConverter.ToInt64(bytes, 8);
        }
    }
}
