using System;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// COM contract for an ordered string list. Indexes are zero-based.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("BEC01700-AF4B-5D28-86CB-EF10F0A29C5F")]
    public interface IStringList
    {
        int Count { get; }

        string this[int index]
        {
            get;
            set;
        }

        void Add(string value);

        /// <summary>
        /// Inserting shifts later items up by one index.
        /// </summary>
        void Insert(int index, string value);

        void Clear();

        void RemoveAt(int index);
    }
}
