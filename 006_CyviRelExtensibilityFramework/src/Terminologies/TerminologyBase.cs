/*
 * Base class for a terminology that owns a SimpleThesaurus and some metadata. The constructor
 * stores the configuration and metadata, then calls the virtual Init, then Validate, so a subclass
 * fills Thesaurus in Init. If Init creates a cycle in the thesaurus, the constructor throws.
 */
using CyviRel.Extensibility.Terminologies;

using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.Framework.Terminologies {
    public class TerminologyBase : MarshalByRefObject, ITerminology {
        public SimpleThesaurus Thesaurus { get; } = new SimpleThesaurus();

        internal Dictionary<string, string> Configuration { get; } = new Dictionary<string, string>();

        internal string? QualifiedName { get; set; }
        internal string? DisplayName { get; set; }
        internal string? Description { get; set; }
        internal List<string>? TermNames { get; set; }

        public TerminologyBase(Dictionary<string, string> configuration = null!, 
                    string? qualifiedName = null, string? displayName = null, string? description = null,
                    IEnumerable<string> termNames = null!
        ) {
            // A null configuration keeps the empty dictionary from the initializer, so
            // Configuration is never null.
            if (configuration != null) {
                Configuration = configuration;
            }

            this.QualifiedName = qualifiedName;
            this.DisplayName = displayName;
            this.Description = description;
            this.TermNames = (termNames != null)? termNames.ToList(): null;


            // Init is virtual and runs inside the base constructor. An override therefore runs
            // before the body of any derived constructor, and sees only the values set here and
            // field initializers.
            Init();
            Validate();
        }
        IThesaurus ITerminology.Thesaurus => Thesaurus;

        public virtual void Init() {

        }
        public void Validate() {
            Thesaurus.Validate();
        }
    }
}
