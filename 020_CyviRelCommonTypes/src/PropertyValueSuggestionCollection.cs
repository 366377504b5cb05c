/*
 * Mutable list of PropertyValueSuggestion items; the list constructor wraps the given list instead
 * of copying it, so changes through either are seen by both.
 */
using System.Collections.Generic;
using CyviRel.Common.Types;
using System.Collections.ObjectModel;

namespace CyviRel.Common.Types {
    public class PropertyValueSuggestionCollection : Collection<PropertyValueSuggestion> {
        public PropertyValueSuggestionCollection() { }

        public PropertyValueSuggestionCollection(IList<PropertyValueSuggestion> suggestions) : base(suggestions) {
        }
    }
}
