/*
 * Builds a thesaurus as triples in a SimpleGraph, with the root id Name.Term.Id.Value as the top
 * node. Each Add method picks a predicate (HasInstance, HasSpecialization, HasAttribute or
 * HasSynonym) and passes the terms to Graph.AddTermRelations; the Get methods read them back
 * through Graph.GetRelatedTerms. The graph stores a reverse triple for each paired predicate, so
 * GetSuperTerms and GetTypeTerms return results without any matching Add method. Validate throws
 * if the forward hierarchy has a cycle. MergeThesaurus copies another thesaurus by walking it from
 * its root terms.
 */
using CyviRel.Extensibility.Terminologies;

using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.Framework.Terminologies
{
    #pragma warning disable SYSLIB0050
    [Serializable]
    #pragma warning restore SYSLIB0050
    public class SimpleThesaurus : MarshalByRefObject, IThesaurus
    {
        internal SimpleGraph Graph { get; } = new SimpleGraph();

        public string QualifiedName { get; set; } = "";
        string? displayName;
        string? description;

        /// <summary>
        /// Null arguments become empty strings. Because of this, the fallbacks in the DisplayName
        /// and Description getters only apply if a property is later set to null.
        /// </summary>
        public SimpleThesaurus(string? qualifiedName = null, string? displayName = null, string? description = null) {
            QualifiedName = qualifiedName ?? "";
            DisplayName = displayName ?? "";
            Description = description ?? "";
        }

        /// <summary>
        /// Top-level terms are now of type term
        /// </summary>
        /// <param name="terms"></param>
        public void AddRootTerms(params Term[] terms) {
            // Links the root node to each term with HasInstance. RootTerms then returns these
            // terms through GetInstanceTerms on the root.
            Graph.AddTermRelations(TermFactory.CreateTerm(Name.Term.Id.Value, displayName: Name.Term.DisplayName.Value), Relation.HasInstance.Value, terms);
        }

        /// <summary>
        /// For each root term - allowing multiple root terms
        /// </summary>
        /// <param name="terms"></param>
        public void AddRootTerms(IEnumerable<string> terms) {
            AddRootTerms(TermFactory.CreateTerms(terms));
        }

        /// <summary>
        /// For each root term
        /// </summary>
        /// <param name="terms"></param>
        public void AddRootTerms(params string[] terms) {
            AddRootTerms(TermFactory.CreateTerms(terms));
        }

        /// <summary>
        /// Root terms are instances of the Class term, a specialisation of Term
        /// </summary>
        /// <param name="terms"></param>
        public void AddRootTermsAsClasses(params Term[] terms) {
            // Each term becomes an instance of the Class node, and Class becomes a sub term of the
            // root. RootTerms therefore lists Class, not the terms themselves; they are found
            // through GetInstanceTerms on Class. The root-to-Class link is added even when no
            // terms are passed.
            Graph.AddTermRelations(TermFactory.CreateTerm(Name.Class.Id.Value, displayName: Name.Class.DisplayName.Value), Relation.HasInstance.Value, terms);
            Graph.AddTermRelations(TermFactory.CreateTerm(Name.Term.Id.Value, displayName: Name.Term.DisplayName.Value), Relation.HasSpecialization.Value, TermFactory.CreateTerm(Name.Class.Id.Value, displayName: Name.Class.DisplayName.Value));
        }

        public void AddRootTermsAsClasses(IEnumerable<string> terms) {
            AddRootTermsAsClasses(TermFactory.CreateTerms(terms));
        }

        public void AddRootTermsAsClasses(params string[] terms) {
            AddRootTermsAsClasses(TermFactory.CreateTerms(terms));
        }

        public void AddRootTermsAsTypes(params Term[] terms) {
            // An empty call returns early, so no Type node is added to the graph.
            if (terms.Length == 0) {
                return;
            }

            Graph.AddTermRelations(TermFactory.CreateTerm(Name.Type.Id.Value, displayName: Name.Type.DisplayName.Value), Relation.HasInstance.Value, terms);
            Graph.AddTermRelations(TermFactory.CreateTerm(Name.Term.Id.Value, displayName: Name.Term.DisplayName.Value), Relation.HasSpecialization.Value, TermFactory.CreateTerm(Name.Type.Id.Value, displayName: Name.Type.DisplayName.Value));
        }

        public void AddRootTermsAsTypes(IEnumerable<string> terms) {
            AddRootTermsAsTypes(TermFactory.CreateTerms(terms));
        }
        public void AddRootTermsAsTypes(params string[] terms) {
            AddRootTermsAsTypes(TermFactory.CreateTerms(terms));
        }

        /// <summary>
        /// Sub terms have to be allowed to reference external terms
        /// </summary>
        /// <param name="term"></param>
        /// <param name="terms"></param>
        public void AddSubTerms(string term, params Term[] terms) {
            // The parent is created from its name alone, so the parent gets no tag triples. The
            // child terms keep their name, description and data type as triples on their own
            // nodes.
            Graph.AddTermRelations(TermFactory.CreateTerm(term), Relation.HasSpecialization.Value, terms);
        }
        public void AddSubTerms(string term, IEnumerable<string> terms) {
            AddSubTerms(term, TermFactory.CreateTerms(terms));
        }
        public void AddSubTerms(string term, params string[] terms) {
            AddSubTerms(term, TermFactory.CreateTerms(terms));
        }


        /// <summary>
        /// Instance terms have to be allowed to reference external terms
        /// </summary>
        /// <param name="term"></param>
        /// <param name="terms"></param>
        public void AddInstanceTerms(string term, params Term[] terms) {
            Graph.AddTermRelations(TermFactory.CreateTerm(term), Relation.HasInstance.Value, terms);
        }
        public void AddInstanceTerms(string term, IEnumerable<string> terms) {
            AddInstanceTerms(term, TermFactory.CreateTerms(terms));
        }
        public void AddInstanceTerms(string term, params string[] terms) {
            AddInstanceTerms(term, TermFactory.CreateTerms(terms));
        }


        /// <summary>
        /// Attribute terms have to be allowed to reference external terms
        /// </summary>
        /// <param name="term"></param>
        /// <param name="terms"></param>
        public void AddAttributeTerms(string term, params Term[] terms) {
            // Three links are stored: term HasAttribute each attribute, root HasSpecialization
            // Attribute, and Attribute HasInstance each attribute. Repeated calls add the
            // root-to-Attribute link again, which the graph's HashSet absorbs.
            Graph.AddTermRelations(TermFactory.CreateTerm(term), Relation.HasAttribute.Value, terms);

            Graph.AddTermRelations(TermFactory.CreateTerm(Name.Term.Id.Value, displayName: Name.Term.DisplayName.Value), Relation.HasSpecialization.Value, TermFactory.CreateTerm(Name.Attribute.Id.Value, displayName: Name.Attribute.DisplayName.Value));
            Graph.AddTermRelations(TermFactory.CreateTerm(Name.Attribute.Id.Value, displayName: Name.Attribute.DisplayName.Value), Relation.HasInstance.Value, terms);
        }
        public void AddAttributeTerms(string term, IEnumerable<string> terms) {
            AddAttributeTerms(term, TermFactory.CreateTerms(terms));
        }
        public void AddAttributeTerms(string term, params string[] terms) {
            AddAttributeTerms(term, TermFactory.CreateTerms(terms));
        }

        /// <summary>
        /// Synonym terms have to be allowed to reference external terms
        /// </summary>
        /// <param name="term"></param>
        /// <param name="terms"></param>
        public void AddSynonymTerms(string term, params Term[] terms) {
            // The graph mirrors HasSynonym, so after this call each synonym also lists the term
            // among its own synonyms.
            Graph.AddTermRelations(TermFactory.CreateTerm(term), Relation.HasSynonym.Value, terms);
        }
        public void AddSynonymTerms(string term, IEnumerable<string> terms) {
            AddSynonymTerms(term, TermFactory.CreateTerms(terms));
        }
        public void AddSynonymTerms(string term, params string[] terms) {
            AddSynonymTerms(term, TermFactory.CreateTerms(terms));
        }

        public string DisplayName { 
            get {
                // Falls back to QualifiedName only when the field is null, not when it is empty.
                if (displayName == null) {
                    return QualifiedName;
                }
                return displayName;
            }
            set { 
                displayName = value;
            }
        }
        public string Description { 
            get {
                // Falls back through DisplayName, so with both fields null the QualifiedName is
                // returned.
                if (description == null) {
                    return DisplayName;
                }
                return description;
            }
            set { 
                description = value;
            }
        }
        /// <summary>
        /// Concatenates the sub terms and instance terms of the root node into a new list. A term
        /// that is linked to the root both ways appears twice.
        /// </summary>
        public IEnumerable<Term> RootTerms {
            get {
                var result = new List<Term>();
                foreach (var term in GetSubTerms(Name.Term.Id.Value)) {
                    result.Add(term);
                }
                foreach (var term in GetInstanceTerms(Name.Term.Id.Value)) {
                    result.Add(term);
                }

                return result;
            }
        }

        public IEnumerable<Term> GetSynonymTerms(string baseTerm) {
            return Graph.GetRelatedTerms(baseTerm, Relation.HasSynonym.Value);
        }
        public IEnumerable<Term> GetSubTerms(string baseTerm) {
            return Graph.GetRelatedTerms(baseTerm, Relation.HasSpecialization.Value);
        }
        public IEnumerable<Term> GetSuperTerms(string baseTerm) {
            return Graph.GetRelatedTerms(baseTerm, Relation.HasGeneralization.Value);
        }
        public IEnumerable<Term> GetInstanceTerms(string baseTerm) {
            return Graph.GetRelatedTerms(baseTerm, Relation.HasInstance.Value);
        }
        public IEnumerable<Term> GetTypeTerms(string baseTerm) {
            return Graph.GetRelatedTerms(baseTerm, Relation.InstanceOf.Value);
        }
        public IEnumerable<Term> GetAttributeTerms(string baseTerm) {
            return Graph.GetRelatedTerms(baseTerm, Relation.HasAttribute.Value);
        }
        public IEnumerable<Tuple<Term, string, Term>> AllTermRelations {
            get {
                return Graph.AllTermRelations;
            }
        }
        /// <summary>
        /// Throws a plain Exception naming the node where the cycle was found; if there is no
        /// cycle, it returns without a result.
        /// </summary>
        public void Validate() {
            var cyclicReference = Graph.IsCyclic();
            if (cyclicReference != null) {
                throw new Exception($"Graph cycle detected at {cyclicReference}");
            }
        }
        public bool IsEmpty => Graph.IsEmpty;

        /// <summary>
        /// The source's root terms are attached here as HasInstance children of the root, whatever
        /// link they had in the source. Sub terms of the source root, such as Class, therefore
        /// arrive as instances.
        /// </summary>
        public void MergeThesaurus(IThesaurus sourceThesaurus) {
            var sourceRootTerms = sourceThesaurus.RootTerms.ToArray();

            AddRootTerms(sourceRootTerms);
            MergeTerms(sourceThesaurus, sourceRootTerms);
        }

        protected void MergeTerms(IThesaurus sourceThesaurus, Term[] terms) {
            foreach (var term in terms) {
                MergeTerm(sourceThesaurus, term);
            }
        }
        /// <summary>
        /// Copies the term's instance, attribute and sub terms, then recurses into each of them;
        /// synonyms are copied but not followed. There is no visited set, so the walk ends only if
        /// these links in the source contain no cycle. A term reached by two paths is merged twice,
        /// and the graph ignores the duplicate triples. The branches run only where the Term's
        /// Has…Terms flags are set.
        /// </summary>
        protected void MergeTerm(IThesaurus sourceThesaurus, Term term) {
            if (term.HasInstanceTerms) {
                var sourceInstanceTerms = sourceThesaurus.GetInstanceTerms(term.QualifiedName).ToArray();

                AddInstanceTerms(term.QualifiedName, sourceInstanceTerms);
                MergeTerms(sourceThesaurus, sourceInstanceTerms);
            }
            if (term.HasAttributeTerms) {
                var sourceInstanceTerms = sourceThesaurus.GetAttributeTerms(term.QualifiedName).ToArray();

                AddAttributeTerms(term.QualifiedName, sourceInstanceTerms);
                MergeTerms(sourceThesaurus, sourceInstanceTerms);
            }
            if (term.HasSubTerms) {
                var sourceSubTerms = sourceThesaurus.GetSubTerms(term.QualifiedName).ToArray();

                AddSubTerms(term.QualifiedName, sourceSubTerms);
                MergeTerms(sourceThesaurus, sourceSubTerms);
            }
            if (term.HasSynonymTerms) {
                var sourceSynonyms = sourceThesaurus.GetSynonymTerms(term.QualifiedName).ToArray();

                AddSynonymTerms(term.QualifiedName, sourceSynonyms);
            }


        }
    }
}
