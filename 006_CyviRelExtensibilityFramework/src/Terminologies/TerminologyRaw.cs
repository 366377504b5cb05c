using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.Terminologies;

namespace CyviRel.Extensibility.Framework.Terminologies
{
    /// <summary>
    /// Constructs terminology from raw string representations
    /// </summary>
    public class TerminologyRaw : TerminologyBase
    {

        /// <summary>
        /// Creates new <see cref="TerminologyRaw" /> instance with raw string representations of terms.
        /// </summary>
        /// <param name="qualifiedName">Qualified name of <see cref="Thesaurus" /> instance created by this converter instance.</param>
        /// <param name="displayName">Display name of <see cref="Thesaurus" /> instance created by this converter instance.</param>
        /// <param name="description">Description of <see cref="Thesaurus" /> instance created by this converter instance.</param>
        /// <param name="termNames">List of term names that will be added as root terms.</param>
        public TerminologyRaw(string qualifiedName, string displayName, string description, IEnumerable<string> termNames)
            : base(null, qualifiedName, displayName, description, termNames) { }

        /// <summary>
        /// Creates new <see cref="TerminologyRaw" /> instance with raw string representations of terms.
        /// </summary>
        /// <param name="termNames">List of term names that will be added as root terms.</param>
        public TerminologyRaw(IEnumerable<string> termNames = null)
            : base(null, null, null, null, termNames) { }

        /// <inheritdoc/>
        public override void Init()
        {
            // Copies the values passed to the constructor; with the parameterless constructor all
            // three stay null.
            Thesaurus.QualifiedName = QualifiedName;
            Thesaurus.DisplayName = DisplayName;
            Thesaurus.Description = Description;
            if (TermNames != null)
            {
                foreach (var termName in TermNames)
                {
                    // Each name is added as a separate root term, in enumeration order.
                    Thesaurus.AddRootTerms(termName);
                }
            }

            // Cleared after use, so calling Init again adds no terms a second time.
            TermNames = null;
        }
    }
}
