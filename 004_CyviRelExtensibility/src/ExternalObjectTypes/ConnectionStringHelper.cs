using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.ExternalObjectTypes
{
    /// <summary>
    /// Connection strings here are "key=value" fields separated by ';', and keys are matched
    /// without regard to case.
    /// </summary>
    public static class ConnectionStringHelper
    {
        /// <summary>
        /// Splits the service GUID out of the connection string.
        /// </summary>
        /// <param name="connectionString">Connection string that may have a service=(guid) field indicating the 
        /// service being configured, as well as other configurations.</param>
        /// <param name="serviceGuid">The extracted service GUID (or null, if not present)</param>
        /// <param name="connectionOptions">The remainder of the string (with no service=(guid) field)</param>
        public static void Split(string connectionString, out string serviceGuid, out string connectionOptions)
		{
            // This array is replaced by the out parameter of the call below; values[0] is null
            // when no Service field is present.
            string[] values = new string[2];
            Split(connectionString, new string[] {"Service"}, out values, out connectionOptions);
            serviceGuid = values[0];
		}

        /// <summary>
        /// Splits the given value into the specified keyed values, returning the remaining string (after pulling
        /// out values for the specified key names).
        /// </summary>
        /// <param name="source">The string to split.</param>
        /// <param name="readKeys">The keys to look for.</param>
        /// <param name="values">The values for the keys, as matched.</param>
        /// <param name="remainingString">The remainder of the source string.</param>
        public static void Split(string source, string[] readKeys, out string[] values, out string remainingString)
        {
            // Keys without a match keep a null value, which callers can tell apart from an empty
            // one ("Key=" gives "").
            values = new string[readKeys.Length];
            var availableKeys = Enumerable.Range(0, readKeys.Length).ToList();
            // Empty fields are dropped, so "a=1;;b=2" is read as two fields and rejoined with a
            // single ';'.
            var splitFields = source.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var remainingFields = new List<string>();
            foreach (var key in splitFields)
            {
                bool foundMatch = false;
                // Each key is removed once matched, so only its first occurrence is read and any
                // later duplicates stay in the remainder. The loop breaks right after Remove, so
                // the list is not changed while it is still being enumerated.
                foreach (var index in availableKeys)
                {
                    var prefix = readKeys[index] + "=";
                    // This is a prefix test, so key "Service" matches "service=x" but not
                    // "ServiceX=1"; whitespace before the key stops the match.
                    if (key.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                    {
                        values[index] = key.Substring(prefix.Length);
                        foundMatch = true;
                        availableKeys.Remove(index);
                        break;
                    }
                }
                if (!foundMatch)
                    remainingFields.Add(key);
            }
            // Example: source "Service=abc;User=u" with key "Service" gives values ["abc"] and a
            // remainder of "User=u".
            remainingString = string.Join(";", remainingFields);
        }

        /// <summary>
        /// Ensures that the given key is either present (include = true, with the given value -- including blank)
        /// or not present (include = false), modifying or removing the entry as is necessary.
        /// </summary>
        /// <param name="connectionString">The connection string (may be modified).</param>
        /// <param name="key">The key to add or remove.</param>
        /// <param name="value">The value to add (if include is true).</param>
        /// <param name="include">Whether the matching key should be present (true) with no other entries for it, or not present (false).</param>
        public static void ModifyKey(ref string connectionString, string key, string value, bool include)
        {
            string[] values;
            string remainingString;
            // Split treats the key as a prefix and ignores case, so a different-case entry is
            // found and then rewritten with the casing of key.
            Split(connectionString, new string[] {key}, out values, out remainingString);
            if (include)
            {
                // When the first value already matches, the string is left exactly as it was,
                // including any duplicates; otherwise the entry is moved to the end. Example:
                // "A=1;B=2" with B set to 3 becomes "A=1;B=3".
                if (values[0] != value)
                    connectionString = ((remainingString.Length > 0) ? (remainingString + ";") : "") + key + "=" + value;
            }
            else
                connectionString = remainingString;
        }
    }
}
