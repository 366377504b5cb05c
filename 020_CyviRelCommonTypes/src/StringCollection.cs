/*
 * Mutable list of strings. The enumerable constructor copies the input through ToList, and a null
 * source throws.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyviRel.Common.Types {

    public class StringCollection : Collection<string> {
        public StringCollection() { }
        public StringCollection(IEnumerable<string> values) : base(values.ToList()) { }
    }

}
