/*
 * Wraps a Dictionary<string, string> behind the COM-visible ISynchronizationStringDictionary
 * interface, which is the type of the pluginConfiguration argument taken by ISynchronization
 * methods. Each member forwards to the private dictionary, and Keys hands out a separate
 * SynchronizationStringList copy.
 */
namespace CyviRel.SynchronizationProviders
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;

    [Guid("31E94FFD-5605-5479-883C-68C653CA32B8")]
    [ComVisible(true)]
    public class SynchronizationStringDictionary : ISynchronizationStringDictionary
    {
        private readonly Dictionary<string, string> m_dictionary;

        public SynchronizationStringDictionary()
        {
            // OrdinalIgnoreCase makes "Domain" and "domain" the same key, so the indexer, Add,
            // Contains and Remove all ignore case.
            m_dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public int Count
        {
            get
            {
                return m_dictionary.Count;
            }
        }

        /// <summary>
        /// Reading an absent key throws KeyNotFoundException, so test with Contains first; writing
        /// adds the key or overwrites its value.
        /// </summary>
        public string this[string key]
        {
            get
            {
                return m_dictionary[key];
            }
            set
            {
                m_dictionary[key] = value;
            }
        }

        public ISynchronizationStringList Keys
        {
            get
            {
                // Returns a snapshot: later changes to the dictionary don't show in the returned
                // list, and edits to that list don't change the dictionary.
                return new SynchronizationStringList(new List<string>(m_dictionary.Keys));
            }
        }

        /// <summary>
        /// Throws ArgumentException if the key already exists, with case ignored; use the indexer
        /// setter to replace a value.
        /// </summary>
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
            // Removing a key that isn't present does nothing.
            m_dictionary.Remove(key);
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var shortName = args.Name.Substring(0, args.Name.IndexOf(','));
            var assemblyInThisPathCandidate = Path.Combine(path, shortName + ".dll");
            if (File.Exists(assemblyInThisPathCandidate))
            {
                return Assembly.LoadFrom(assemblyInThisPathCandidate);
            }

            return Assembly.GetExecutingAssembly().FullName == args.Name ? Assembly.GetExecutingAssembly() : null;
        }
    }
}
