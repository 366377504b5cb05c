/*
 * Wraps a List<string> behind the COM-visible ISynchronizationStringList interface, the list type
 * returned by ISynchronization methods and by SynchronizationStringDictionary.Keys. Each member
 * forwards to the private list, so ordering, duplicates and null entries behave as in
 * List<string>.
 */
namespace CyviRel.SynchronizationProviders
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;

    [Guid("891B99C2-4F89-568E-86FA-9A7C75385DA3")]
    [ComVisible(true)]
    public class SynchronizationStringList : ISynchronizationStringList
    {
        private readonly List<string> m_list;

        public SynchronizationStringList()
        {
            m_list = new List<string>();
        }

        /// <summary>
        /// Copies the given list, so the caller's list and this one change independently
        /// afterwards; a null argument throws ArgumentNullException.
        /// </summary>
        public SynchronizationStringList(List<string> list_)
        {
            m_list = new List<string>(list_);
        }

        public int Count
        {
            get
            {
                return m_list.Count;
            }
        }

        /// <summary>
        /// Valid indexes run from 0 to Count - 1; with Count 3, index 3 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public string this[int index]
        {
            get
            {
                return m_list[index];
            }
            set
            {
                m_list[index] = value;
            }
        }

        public void Add(string value)
        {
            m_list.Add(value);
        }

        /// <summary>
        /// Index may range from 0 to Count; with Count 3, Insert(3, x) appends just like Add(x).
        /// </summary>
        public void Insert(int index, string value)
        {
            m_list.Insert(index, value);
        }

        public void Clear()
        {
            m_list.Clear();
        }

        public void RemoveAt(int index)
        {
            // Later items shift down by one, so each index after the removed one decreases.
            m_list.RemoveAt(index);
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
