using System;

namespace CyviRel.BatchProcessor.Helpers
{
    /// <summary>
    /// Utility class for hash operations
    /// </summary>
    public static class HashUtilities
    {
        private const Int32 HashLength = 32;

        private static Byte[] GetHexStringAsBytes(String hexString)
        {
            // The input must have an even length of hex digits. An odd length throws on the final
            // two-character Substring, and a character that is not hex makes Convert.ToByte throw.
            Byte[] result = new Byte[hexString.Length / 2];
            for (Int32 i = 0; i < hexString.Length; i = i + 2)
            {
                result[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            }

            return result;
        }

        /// <summary>
        /// Converts two 64-bit integers to a hash string.
        /// </summary>
        /// <param name="low">The lower 64-bit integer.</param>
        /// <param name="high">The higher 64-bit integer.</param>
        /// <returns>The hash string representation.</returns>
        public static String ConvertToHash(Int64 low, Int64 high)
        {
            Byte[] lowBytes = BitConverter.GetBytes(low);
            Byte[] highBytes = BitConverter.GetBytes(high);
            String sLow = BitConverter.ToString(lowBytes).Replace("-", "").ToLower();
            String sHigh = BitConverter.ToString(highBytes).Replace("-", "").ToLower();

            return $"{sLow}{sHigh}";
        }
    }
}
