/*
 * Stores subject–predicate–object triples of strings in nested dictionaries and turns them back
 * into Term objects for queries. AddTriple is the single write path: it validates the three
 * strings, adds the reverse triple for paired relations, then files the triple under subject and
 * predicate. Readers such as GetRelatedTerms and AllTermRelations rebuild each Term from the name,
 * description and value data type triples stored on that term's own node. IsCyclic walks only the
 * forward hierarchy predicates, so the reverse triples added by mirroring are not seen as loops.
 */
using CyviRel.Extensibility.Terminologies;

using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.Framework.Terminologies
{
    class SimpleGraph : MarshalByRefObject
    {
        // Primary index
        // Tuple: subj -> pred -> object
        // pred_obj
        private Dictionary<string, Dictionary<string, HashSet<string>>> PredicateObjectIndexBySubject { get; set; } = new Dictionary<string, Dictionary<string, HashSet<string>>>();

        // Secondary index
        // subj + pred
        // obj
        private Dictionary<Tuple<string, string>, HashSet<string>> ObjectIndexBySubjectAndPredicate { get; set; } = new Dictionary<Tuple<string, string>, HashSet<string>>();

        /// <summary>
        /// Uses the same id that SimpleThesaurus uses as the subject of its top-level links.
        /// </summary>
        public string RootSubject { get; } = Name.Term.Id.Value;

        public SimpleGraph() {

        }
        /// <summary>
        /// Every stored triple creates an entry for its subject, so a count of zero means no
        /// triples at all.
        /// </summary>
        public bool IsEmpty => PredicateObjectIndexBySubject.Count == 0;

        /// <summary>
        /// Adds one triple and returns true; a null argument throws ArgumentNullException before
        /// anything is stored. Storing the same triple again leaves the graph unchanged, because
        /// the objects for each subject and predicate are kept in a HashSet.
        /// </summary>
        public bool AddTriple(string subj, string pred, string obj, bool allowMirroring = true, bool allowInferring = true) {
            bool status = true;

            if (subj == null) {
                throw new ArgumentNullException(nameof(subj));
            }
            if (pred == null) {
                throw new ArgumentNullException(nameof(pred));
            }
            if (obj == null) {
                throw new ArgumentNullException(nameof(obj));
            }

            if (allowInferring) {
                string inferredPred = null;

                if (inferredPred != null) {
                    status &= AddTriple(subj, inferredPred, obj, allowMirroring, false);
                }
            }

            if (allowMirroring) {
                // Mirroring
                string mirroredPred = null;

                // Paired predicates get a reverse triple: storing ("a", HasSpecialization, "b")
                // also stores ("b", HasGeneralization, "a"), and the same happens for HasInstance
                // and InstanceOf. HasSynonym maps to itself, so a synonym link can be read from
                // both ends.
                if (pred == Relation.HasSpecialization.Value) {
                    mirroredPred = Relation.HasGeneralization.Value;
                } else if (pred == Relation.HasGeneralization.Value) {
                    mirroredPred = Relation.HasSpecialization.Value;
                } else if (pred == Relation.HasInstance.Value) {
                    mirroredPred = Relation.InstanceOf.Value;
                } else if (pred == Relation.InstanceOf.Value) {
                    mirroredPred = Relation.HasInstance.Value;
                } else if (pred == Relation.HasSynonym.Value) {
                    mirroredPred = Relation.HasSynonym.Value;
                }

                if (mirroredPred != null) {
                    // The reverse triple is added with mirroring turned off; otherwise it would
                    // mirror back to the first triple and recurse without end.
                    status &= AddTriple(obj, mirroredPred, subj, false, allowInferring);
                }
            }

            // Creates the inner dictionary and object set on first use of a subject or predicate,
            // so the lookups below can assume that both exist.
            if (!PredicateObjectIndexBySubject.ContainsKey(subj)) {
                var predobj = new Dictionary<string, HashSet<string>>();
                var objSet = new HashSet<string>();
                objSet.Add(obj);
                predobj[pred] = objSet;
                PredicateObjectIndexBySubject[subj] = predobj;
            } else {
                var predobj = PredicateObjectIndexBySubject[subj];
                if (!predobj.ContainsKey(pred)) {
                    var objSet = new HashSet<string>();
                    objSet.Add(obj);
                    predobj[pred] = objSet;
                } else {
                    predobj[pred].Add(obj);
                }
            }
            status = status;
            return true;
        }

        /// <summary>
        /// Returns a list that is empty when the base term has no triples or none with this
        /// predicate. Each object is rebuilt by CreateTermFromGraph, so it carries the name and
        /// tags stored on its own node, not on the base term.
        /// </summary>
        public IEnumerable<Term> GetRelatedTerms(string baseTerm, string predicate) {
            if (baseTerm == null) {
                throw new ArgumentNullException(nameof(baseTerm));
            }
            if (baseTerm.Length == 0) {
                throw new ArgumentException(paramName: nameof(baseTerm), message: "The qualified name of the parent term cannot be empty");
            }

            var result = new List<Term>();
            if (PredicateObjectIndexBySubject.ContainsKey(baseTerm) && PredicateObjectIndexBySubject[baseTerm].ContainsKey(predicate)) {
                foreach (var obj in PredicateObjectIndexBySubject[baseTerm][predicate]) {
                    result.Add(CreateTermFromGraph(obj));
                }
            }

            return result;
        }


        /// <summary>
        /// Flattens the index into a new list of (subject, predicate, object) tuples. Triples come
        /// out grouped by subject, because the outer loop runs over subjects.
        /// </summary>
        public IEnumerable<Tuple<string, string, string>> AllTriples {
            get {
                var result = new List<Tuple<string, string, string>>();

                foreach (var subj in PredicateObjectIndexBySubject.Keys) {
                    foreach (var pred in PredicateObjectIndexBySubject[subj].Keys) {
                        foreach (var obj in PredicateObjectIndexBySubject[subj][pred]) {
                            result.Add(new Tuple<string, string, string>(subj, pred, obj));
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Returns null when the predicate is missing or has no objects. A HashSet has no defined
        /// order, so if several values were stored for the predicate, any one of them may be
        /// returned.
        /// </summary>
        private string ResolveObject(Dictionary<string, HashSet<string>> predobjsForSubject, string pred) {
            string result = null;
            if (predobjsForSubject.ContainsKey(pred)) {
                var objArray = predobjsForSubject[pred];
                if (objArray.Count > 0) {
                    result = objArray.First();
                }
            }
            return result;
        }

        /// <summary>
        /// Wraps each predicate stored for the subject with Relation.Custom, giving the set of
        /// known relations passed to the term.
        /// </summary>
        private HashSet<Relation> CollectPredicates(Dictionary<string, HashSet<string>> predobjsForSubject) {
            var result = new HashSet<Relation>();
            foreach (var pred in predobjsForSubject.Keys) {
                result.Add(Relation.Custom(pred));
            }
            return result;
        }

        /// <summary>
        /// Builds a Term from the triples whose subject is this name: the HasName, HasDescription
        /// and HasValueDataType objects become its display name, description and value data type.
        /// </summary>
        private Term CreateTermFromGraph(string qualifiedName) {
            string subj = qualifiedName;
            string displayNamePred = Relation.HasName.Value;
            string descriptionPred = Relation.HasDescription.Value;
            string valueDataTypePred = Relation.HasValueDataType.Value;

            // A name that appears only as an object has no entry of its own, so it gets an empty
            // map, which yields null tags and no known relations.
            var predobjsForSubject = (PredicateObjectIndexBySubject.ContainsKey(subj)) ? PredicateObjectIndexBySubject[subj] : new Dictionary<string, HashSet<string>>();
            var tagValues = new Tuple<string, string, string>(ResolveObject(predobjsForSubject, displayNamePred), ResolveObject(predobjsForSubject, descriptionPred), ResolveObject(predobjsForSubject, valueDataTypePred));
            var knownPredicates = CollectPredicates(predobjsForSubject);

            return TermFactory.CreateTerm(qualifiedName, knownPredicates, tagValues.Item1, tagValues.Item2, tagValues.Item3);
        }

        /// <summary>
        /// Returns each triple with both ends rebuilt as Terms, keeping the predicate as a string.
        /// </summary>
        public IEnumerable<Tuple<Term, string, Term>> AllTermRelations {
            get {
                var prevStack = new Tuple<string, string, string>(null, null, null);
                var boundStack = new HashSet<string>();
                string currentSubjQualifiedName = "";
                Term? currentSubj = null;

                var result = new List<Tuple<Term, string, Term>>();
                foreach (var triple in AllTriples) {
                    // AllTriples yields the triples grouped by subject, so the subject Term is
                    // rebuilt only when the subject changes and is reused for the rest of its
                    // group.
                    if (triple.Item1 != currentSubjQualifiedName) {
                        currentSubj = CreateTermFromGraph(triple.Item1);
                        currentSubjQualifiedName = triple.Item1;
                    }

                    var objTerm = CreateTermFromGraph(triple.Item3);

                    result.Add(new Tuple<Term, string, Term>(currentSubj, triple.Item2, objTerm));
                }

                return result;
            }
        }

        /// <summary>
        /// For each term, stores the link subject–pred–term. It also stores the term's display
        /// name, description and value data type as triples on the term's own node, so that
        /// CreateTermFromGraph can restore them later. Only the related terms get tag triples; the
        /// subject term's own tags are not stored here. Passing no terms adds nothing.
        /// </summary>
        public void AddTermRelations(Term term, string pred, params Term[] terms) {
            var subj = term.QualifiedName;

            foreach (var t in terms) {
                var obj = t.QualifiedName;
                string objDisplayName = t.DisplayName;
                string objDescription = t.Description;
                string objValueDataType = t.ValueDataType;

                AddTriple(subj, pred, obj);
                // Null tags are skipped, because AddTriple throws on a null object.
                if (objDisplayName != null) {
                    AddTriple(obj, Relation.HasName.Value, objDisplayName);
                }
                if (objDescription != null) {
                    AddTriple(obj, Relation.HasDescription.Value, objDescription);
                }
                if (objValueDataType != null) {
                    AddTriple(obj, Relation.HasValueDataType.Value, objValueDataType);
                }
            }
        }

        /// <summary>
        /// Starts a depth-first search from every subject that has not yet been visited. Returns
        /// the name where a cycle was closed, or null if there is none.
        /// </summary>
        public string IsCyclic() {
            var visited = new HashSet<string>();
            var recursionStack = new HashSet<string>();
            foreach (var subj in PredicateObjectIndexBySubject.Keys) {
                var bound = IsCyclicRecursive(this, subj, visited, recursionStack);
                if (bound != null)
                    return bound;
            }
            return null;
        }

        /// <summary>
        /// The visited set is shared across all start nodes, so each node is expanded only once.
        /// The recursion stack holds the nodes on the current path.
        /// </summary>
        private static String IsCyclicRecursive(SimpleGraph graph, string subj, HashSet<string> visited, HashSet<string> recursionStack) {
            if (!visited.Contains(subj)) {
                // Mark the current node as visited and part of recursion stack

                visited.Add(subj);
                recursionStack.Add(subj);

                if (graph.PredicateObjectIndexBySubject.ContainsKey(subj)) {
                    foreach (var pred in graph.PredicateObjectIndexBySubject[subj].Keys) {
                        // Only the forward predicates HasSpecialization, HasInstance and
                        // HasAttribute are followed. Following their mirrored inverses, or the
                        // self-mirrored HasSynonym, would turn every stored pair into a two-node
                        // loop.
                        if (pred != Relation.HasSpecialization.Value && pred != Relation.HasInstance.Value && pred != Relation.HasAttribute.Value) {
                            continue;
                        }

                        foreach (var obj in graph.PredicateObjectIndexBySubject[subj][pred]) {
                            // Recur for all the vertices  
                            // adjacent to this vertex 

                            String bound = null;
                            // A node that is already visited closes a cycle only if it is still on
                            // the current path. For example, with a→b, b→c and c→a, the search
                            // meets a again while a is still on the stack and returns "a". A node
                            // finished on an earlier branch has already left the stack and is not
                            // reported.
                            bool seenObj = visited.Contains(obj);
                            if (!seenObj) {
                                bound = IsCyclicRecursive(graph, obj, visited, recursionStack);
                            }

                            // If the node is not visited and the child has a cycle, bounce this back up
                            if (!seenObj && bound != null)
                                return bound;

                            // If we've already walked this node, there must be a cycle. Break with this node, this subtree is bound
                            if (recursionStack.Contains(obj))
                                return obj;
                        }
                    }
                }
            }
            // Takes the node off the path once all its children are done, so later branches that
            // reach it do not report a cycle.
            if (recursionStack.Contains(subj)) // Remove the vertex from recursion stack  
                recursionStack.Remove(subj);
            return null;
        }
    }
}
