/*
 * Creates Term instances through one checked CreateTerm method, which rejects a null or empty
 * qualified name before calling the Term constructor. The tuple overloads read (name, display
 * name, description, value data type) and turn empty strings into null, so
 * SimpleGraph.AddTermRelations skips storing those tags. The Term overload copies the name and the
 * three tags, and takes known relations only when they are passed. Every array overload maps its
 * input through CreateTerm, so one invalid name makes the whole call throw.
 */
using CyviRel.Extensibility.Terminologies;

using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.Framework.Terminologies
{
    class TermFactory : MarshalByRefObject
    {
        public static Term CreateTerm(string qualifiedName, HashSet<Relation>? knownRelations = null, string? displayName = null, string? description = null, string? valueDataType = null) {
            if (qualifiedName == null) {
                throw new ArgumentNullException(nameof(qualifiedName));
            }
            if (qualifiedName.Length == 0) {
                throw new ArgumentException(paramName: nameof(qualifiedName), message: "The qualified name of the term cannot be empty");
            }

            return new Term(qualifiedName, knownRelations, displayName, description, valueDataType);
        }
        /// <summary>
        /// An empty Item2, Item3 or Item4 becomes null. For example ("x", "", "d", "") gives a term
        /// with only a description.
        /// </summary>
        public static Term CreateTerm(Tuple<string, string, string, string> termInfo) {
            return CreateTerm(termInfo.Item1, null, 
                displayName: (termInfo.Item2.Length > 0) ? termInfo.Item2 : null, 
                description: (termInfo.Item3.Length > 0) ? termInfo.Item3 : null, 
                valueDataType: (termInfo.Item4.Length > 0) ? termInfo.Item4 : null
            );
        }

        /// <summary>
        /// The source term's known relations are not copied; the result has only the set passed
        /// here, or null.
        /// </summary>
        public static Term CreateTerm(Term term, HashSet<Relation>? knownRelations = null) {
            return CreateTerm(term.QualifiedName, knownRelations, 
                displayName: term.DisplayName, 
                description: term.Description, 
                valueDataType: term.ValueDataType
            );
        }


        public static Term[] CreateTerms(IEnumerable<string> names) {
            return names.Select((name) => CreateTerm(name)).ToArray();
        }
        public static Term[] CreateTerms(params string[] names) {
            return names.Select((name) => CreateTerm(name)).ToArray();
        }
        public static Term[] CreateTerms(params Tuple<string, string, string, string>[] termInfos) {
            return termInfos.Select((termInfo) => CreateTerm(
                    termInfo.Item1, 
                    null, 
                    displayName: (termInfo.Item2.Length > 0) ? termInfo.Item2 : null,
                    description: (termInfo.Item3.Length > 0) ? termInfo.Item3 : null,
                    valueDataType: (termInfo.Item4.Length > 0) ? termInfo.Item4 : null
                )
            ).ToArray();
        }
    }
}
