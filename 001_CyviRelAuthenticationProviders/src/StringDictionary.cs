using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// COM-visible implementation of IStringDictionary for passing settings between processes. Keys
    /// compare ordinal and case-insensitive, so "Realm" and "realm" name the same entry.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("DC633F38-A1C1-5CD6-A559-7D60C6A35930")]
    public class StringDictionary : IStringDictionary
    {
        private Dictionary<string, string> m_dictionary;
        public StringDictionary()
        {
            // OrdinalIgnoreCase gives key matching that does not depend on the thread culture.
            m_dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public int Count
        {
            get
            {
                return m_dictionary.Count;
            }
        }

        public string this[string key]
        {
            get
            {
                // Throws KeyNotFoundException for an absent key; use GetValueOrDefault when a
                // missing setting is allowed.
                return m_dictionary[key];
            }
            set
            {
                // The setter adds or overwrites, unlike Add, which throws on a duplicate key.
                m_dictionary[key] = value;
            }
        }

        public IStringList Keys
        {
            get
            {
                // Returns a snapshot copy of the keys, so later changes to the dictionary do not
                // show in the returned list, and edits to that list do not change the dictionary.
                return new StringList(new List<string>(m_dictionary.Keys));
            }
        }

        public void Add(string key, string value)
        {
            m_dictionary.Add(key, value);
        }

        public void Clear()
        {
            m_dictionary.Clear();
        }

        public bool Contains(string key)
        {
            return m_dictionary.ContainsKey(key);
        }

        public void Remove(string key)
        {
            m_dictionary.Remove(key);
        }

        public string GetValue(string key)
        {
            // Same failure as the indexer, but the message names the missing key.
            if (!m_dictionary.TryGetValue(key, out string value))
                throw new KeyNotFoundException(string.Format("The key \"{0}\" does not exist in the dictionary.", key));

            return value;
        }

        public string GetValueOrDefault(string key, string defaultValue)
        {
            if (!m_dictionary.TryGetValue(key, out string value))
                return defaultValue;

            return value;
        }

        public string GetValueOrDefault(string key)
        {
            return GetValueOrDefault(key, null);
        }

        static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Resolve assembly using this path:
            // $currentAssemblyPath/$assemblyName.Dll

            var currentAssemblyPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            var assemblyName = args.Name.Substring(0, args.Name.IndexOf(","));
            string dllFilePath = System.IO.Path.Combine(currentAssemblyPath, assemblyName + ".dll");

            if (System.IO.File.Exists(dllFilePath))
            {
                return System.Reflection.Assembly.LoadFrom(dllFilePath);
            }
            else if (System.Reflection.Assembly.GetExecutingAssembly().FullName == args.Name)
            {
                // Assembly resolution:
                // 1) accept current assembly by default (for the behavior to be the same as for .net 4.0).
                return System.Reflection.Assembly.GetExecutingAssembly();
            }

            // Null lets the runtime continue its normal probing.
            return null;
        }
    }
}
