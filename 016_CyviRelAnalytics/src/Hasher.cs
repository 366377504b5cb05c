using System;
using System.Security.Cryptography;
using System.Text;

namespace CyviRel.Analytics
{
    /// <summary>
    /// Creates hashcode strings.
    /// </summary>
    public class Hasher : IHasher
    {
        /// <summary>
        /// Tries to get a hash code string.
        /// </summary>
        /// <param name="inputString">Input string.</param>
        /// <param name="saltString1">Application-specific salt string to prefix the data with.</param>
        /// <param name="saltString2">Application-specific salt string to postfix the data with.</param>
        /// <param name="hashLengthInCharPairs">Length of the output hash in character pairs.</param>
        /// <returns>Returns a hashcode string.</returns>
        private static string TryGetHashCodeString(string inputString, string saltString1, string saltString2, int hashLengthInCharPairs)
        {
            // A new SHA256 instance is created per call and disposed here, so concurrent callers
            // never share hash state.
            using (SHA256 mySHA256 = SHA256.Create())
            {
                try
                {
                    // Salts wrap the input on both sides, so the same identifier gives unrelated
                    // codes in each category. A null input concatenates as empty, so null and ""
                    // hash alike.
                    byte[] hashed = mySHA256.ComputeHash(Encoding.UTF8.GetBytes(saltString1 + inputString + saltString2));

                    // Create a new Stringbuilder to collect the bytes
                    // and create a string.
                    StringBuilder sBuilder = new StringBuilder();

                    // Use the maximum length: if the hash is shorter, it will end up being shorter.
                    int maxCharPairs = Math.Min(hashed.Length, hashLengthInCharPairs);
                    // Counts bytes, not characters: each byte becomes two hex digits, so a length
                    // of 10 yields a 20-character code.
                    int currentLength = 0;

                    // Loop through each byte of the hashed data 
                    // and format each one as a hexadecimal string.
                    foreach (var b in hashed)
                    {
                        // The "x2" format keeps leading zeros and lowercase, so every byte adds
                        // exactly two characters and codes compare consistently.
                        sBuilder.Append(b.ToString("x2"));
                        currentLength++;
                        // The cap is the smaller of the requested pairs and the 32 bytes SHA256
                        // produces, so 64 pairs still gives only 64 characters.
                        if (currentLength >= maxCharPairs)
                            break;
                    }

                    // Return the hexadecimal string.
                    return sBuilder.ToString();
                }
                catch (System.Exception)
                {
                    // Any failure yields an empty string instead of an exception, so callers must
                    // treat "" as "no code" rather than a real hash.
                    return "";
                }
            }
        }

        /// <summary>
        /// Gets the user id hash code string.
        /// </summary>
        /// <param name="vaultUserId">User's Vault-specific id.</param>
        /// <returns>Returns a hashcode string.</returns>
        public string GetUserIdHashCodeString(string vaultUserId)
        {
            // 10 byte pairs give a 20-character code; changing the salts or length changes every
            // user code already sent.
            return TryGetHashCodeString(vaultUserId, "USER_ID_SALT_PREFIX", "USER_ID_SALT_SUFFIX", 10);
        }

        /// <summary>
        /// Gets the WINDOWS user name hash code string.
        /// </summary>
        /// <param name="windowsUserName">User's WINDOWS user name.</param>
        /// <returns>Returns a hashcode string.</returns>
        public string GetWindowsUserHashCodeString(string windowsUserName)
        {
            return TryGetHashCodeString(windowsUserName, "WINDOWS_USER_SALT_PREFIX", "WINDOWS_USER_SALT_SUFFIX", 10);
        }

        /// <summary>
        /// Gets the object id hash code string.
        /// </summary>
        /// <param name="objectId">Id of an object.</param>
        /// <returns>Returns a hashcode string.</returns>
        public string GetObjectIdHashCodeString(string objectId)
        {
            // Object ids get 16 pairs (32 characters), a longer code than user and domain values
            // receive.
            return TryGetHashCodeString(objectId, "OBJECT_ID_SALT_PREFIX", "OBJECT_ID_SALT_SUFFIX", 16);
        }

        /// <summary>
        /// Gets the generic hash code string.
        /// </summary>
        /// <param name="propertyValue">Any event property value that requires hashing.</param>
        /// <returns>Returns a hashcode string.</returns>
        public string GetGenericHashCodeString(string propertyValue)
        {
            // 32 pairs equals the full SHA256 length, so generic values keep the whole
            // 64-character digest.
            return TryGetHashCodeString(propertyValue, "GENERIC_SALT_PREFIX", "GENERIC_SALT_SUFFIX", 32);
        }

        /// <summary>
        /// Gets the Windows domain hash code string.
        /// </summary>
        /// <param name="windowsUserDomain">Name of the domain where the Windows user identity was confirmed.</param>
        /// <returns>Returns a hashcode string.</returns>
        public string GetWindowsDomainHashCodeString(string windowsUserDomain)
        {
            return TryGetHashCodeString(windowsUserDomain, "WINDOWS_DOMAIN_SALT_PREFIX", "WINDOWS_DOMAIN_SALT_SUFFIX", 10);
        }

        /// <summary>
        /// Gets the login account user name hash code string.
        /// </summary>
        /// <param name="loginAccountUserName">Login account user name.</param>
        /// <returns>Returns a hashcode string.</returns>
        public string GetLoginAccountUserNameHashCodeString(string loginAccountUserName)
        {
            return TryGetHashCodeString(loginAccountUserName, "LOGIN_USER_SALT_PREFIX", "LOGIN_USER_SALT_SUFFIX", 16);
        }

        /// <summary>
        /// Gets the login account user domain hash code string.
        /// </summary>
        /// <param name="loginAccountUserDomain">Login account user domain.</param>
        /// <returns>Returns a hashcode string.</returns>
        public string GetLoginAccountUserDomainHashCodeString(string loginAccountUserDomain)
        {
            return TryGetHashCodeString(loginAccountUserDomain, "LOGIN_DOMAIN_SALT_PREFIX", "LOGIN_DOMAIN_SALT_SUFFIX", 16);
        }

        /// <summary>
        /// Gets the machine name hash code string.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <returns>Returns a hashcode string.</returns>
        public string GetMachineNameHashCodeString(string machineName)
        {
            return TryGetHashCodeString(machineName, "MACHINE_NAME_SALT_PREFIX", "MACHINE_NAME_SALT_SUFFIX", 16);
        }

        /// <summary>
        /// Gets the global properties hash code string.
        /// </summary>
        /// <param name="globalPorperties">Global properties.</param>
        /// <returns>Returns a hashcode string.</returns>
        public string GetGlobalPropertiesHashCodeString(string globalPorperties)
        {
            // 64 pairs exceeds the 32-byte digest, so the output is still capped at 64 characters.
            return TryGetHashCodeString(globalPorperties, "GLOBAL_PROPERTIES_SALT_PREFIX", "GLOBAL_PROPERTIES_SALT_SUFFIX", 64);
        }
    }
}
