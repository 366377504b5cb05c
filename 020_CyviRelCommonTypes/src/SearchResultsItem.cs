/*
 * A search result is an ObjectVersionEx with an added integer Score. The collection type holds a
 * list of such results.
 */
using CyviRel.Common.Types.Attributes;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types {
    public class SearchResultsItemCollection : System.Collections.ObjectModel.Collection<SearchResultsItem> {
    }

    [NativeType("CMF_SearchResultsItem", BaseTypeMember = "DocVerEx")]
    [DataContract]
    public class SearchResultsItem : ObjectVersionEx {
        /// <summary>
        /// Defaults to 0; no range is checked.
        /// </summary>
        public int Score {
            get;
            set;
        }
    }
}
