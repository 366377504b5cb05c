using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// COM-visible implementation of IStringList, an ordered string list with index access.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("A9647DCE-B2B0-57C1-8CFC-AC54118C777C")]
    public class StringList : IStringList
    {
        private List<string> m_list;
        public StringList()
        {
            m_list = new List<string>();
        }
        public StringList(List<string> list_)
        {
            // Copies the source list, so the caller keeps ownership of its own list and later
            // edits to either side stay separate.
            m_list = new List<string>(list_);
        }

        public int Count
        {
            get
            {
                return m_list.Count;
            }
        }

        public string this[int index]
        {
            get
            {
                // Indexes are zero-based and must be below Count; anything else throws
                // ArgumentOutOfRangeException.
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

        public void Insert(int index, string value)
        {
            // An index equal to Count appends; a larger one throws.
            m_list.Insert(index, value);
        }

        public void Clear()
        {
            m_list.Clear();
        }

        public void RemoveAt(int index)
        {
            m_list.RemoveAt(index);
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
