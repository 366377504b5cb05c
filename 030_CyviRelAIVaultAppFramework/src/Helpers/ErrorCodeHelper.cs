/*
 * Turns a numeric error code into readable text, preferring the framework's own code table and
 * falling back to the Windows system message.
 */
using System.ComponentModel;

namespace CyviRel.AIVaultAppFramework.Helpers
{
    public static class ErrorCodeHelper
    {
        public static string LookupErrorCode(int unsignedErrorCode)
        {
            // Only the low 16 bits are kept, so 0x8004000B becomes 11.
            int hresult = unsignedErrorCode & 0xFFFF;
            if (!ErrorCodes.codesById.ContainsKey(hresult))
            {
                var win32 = new Win32Exception(hresult);
                return win32.Message;
            }
            var error = ErrorCodes.codesById[hresult];
            var (name, description) = error;
            // An entry with an empty description falls back to its name.
            if (string.IsNullOrEmpty(description))
            {
                return name;
            }
            return description;
        }
    }
}
