using MFilesAPI;
using System;
using System.Linq;

namespace SolviVio
{
    /// <summary>
    /// Anonymous object wrapper for external classes and dlls to avoid versioning issues. 
    /// </summary>
    public class AnonymousExtensionMethodResult
    {

        /// <summary>
        /// HTTP headers in output value with given value name.
        /// </summary>
        public NamedValues OutputHttpHeadersValue { get; set; } = null;

        /// <summary>
        /// Accesses output http headers with given value name.
        /// </summary>
        /// <param name="valueName">Name of value</param>
        /// <returns>Value with given value name if headers is defined or empty string if headers list is undefined.</returns>
        public dynamic GetOutputHeaderValue(string valueName)
        {
            // Contains is checked first so that a missing name gives the empty-string result
            // instead of an indexer lookup.
            if (OutputHttpHeadersValue != null && OutputHttpHeadersValue.Contains(valueName))
                return OutputHttpHeadersValue?[valueName];

            // An empty string stands for a missing header, whether the headers object is null or
            // lacks the name, so callers never get null here.
            return "";
        }


        /// <summary>
        /// Defines returned result as byte array.
        /// </summary>
        public byte[] OutputBytesValue { get; set; } = null;

        /// <summary>
        /// Returns the output value as byte array.
        /// </summary>
        /// <returns>Output value as byte array if defined or empty array</returns>
        public byte[] GetOutputBytes()
        {
            if (OutputBytesValue != null)
                return OutputBytesValue;

            // A new empty array is returned on every call, never null, so callers can read Length
            // without a null check.
            return new byte[0];
        }

    }
}
