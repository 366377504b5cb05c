using System;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// COM contract for a string-to-string settings map. The indexer getter and GetValue throw on a
    /// missing key; GetValueOrDefault does not.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("6A1EF769-A5FD-5F5B-AF82-4D71C02F0569")]
    public interface IStringDictionary
    {
        int Count { get; }

        string this[string key]
        {
            get;
            set;
        }

        IStringList Keys { get; }

        /// <summary>
        /// Add rejects a key that is already present; the indexer setter overwrites it.
        /// </summary>
        void Add(string key, string value);

        void Clear();

        bool Contains(string key);

        void Remove(string key);

        string GetValue(string key);

        string GetValueOrDefault(string key, string defaultValue);

        /// <summary>
        /// Null for a missing key.
        /// </summary>
        string GetValueOrDefault(string key);
    }
}
