namespace CyviRel.Common.Types
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// A collection of wrapped strings.
    /// </summary>
    public class WrappedStringCollection : Collection<WrappedString>
    { 

        /// <summary>
        /// Creates an empty collection.
        /// </summary>
        public WrappedStringCollection() { }

        /// <summary>
        /// Creates a collection from a set of strings.
        /// </summary>
        /// <param name="values">Values to create the collection with.</param>
        public WrappedStringCollection(IEnumerable<string> values)
            : base(values.Select(
                s => new WrappedString(s)).ToList<WrappedString>())
        { }
    }
}
