/*
 * Builds the Thesaurus from a JSON resource embedded in the executing assembly, whose resource
 * name comes from the FileName configuration entry. Init first fills a map from
 * underscore-prefixed placeholder names to the built-in node and relation identifiers, then
 * InitFromFile reads the resource, copies its id, name and description onto the Thesaurus and
 * passes its triples to ConstructTermGraph. That method swaps placeholders for built-in
 * identifiers in each triple, adds the triple to the graph, and adds instance links from the graph
 * root to the class, type and attribute nodes as they appear. The map must be filled before the
 * triples are read, which is why Init sets it up before loading the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using CyviRel.Extensibility.Terminologies;

namespace CyviRel.Extensibility.Framework.Terminologies
{
    /// <summary>
    /// Creates new <see cref="Thesaurus" /> instance from the configuration file given in the construction parameters.
    /// </summary>
    public class TerminologyResourceFileJson : TerminologyBase
    {
        /// <summary>
        /// Configuration settings model.
        /// </summary>
        public class ConfigurationSettings
        {
            /// <summary>
            /// File name of the terminology resource file.
            /// </summary>
            public const string FileName = "FileName";
        }

        /// <summary>
        /// Maps the top-level JSON object: "id", "name" and "description" set the thesaurus
        /// metadata, and "content" is the array of triples.
        /// </summary>
        [DataContract]
        private class TerminologySerializer
        {
            [DataMember(Name = "id")] 
            public string QualifiedName { get; set; }
            [DataMember(Name = "name")] 
            public string DisplayName { get; set; }
            [DataMember(Name = "description")] 
            public string Description { get; set; }
            [DataMember(Name = "content")] 
            public List<TripleSerializer> Triples { get; set; }
        }

        /// <summary>
        /// One entry of the "content" array; its JSON keys "id", "relation" and "value" become
        /// subject, predicate and object.
        /// </summary>
        [DataContract]
        private class TripleSerializer
        {
            [DataMember(Name = "id")] 
            public string Subject { get; set; }
            [DataMember(Name = "relation")] 
            public string Predicate { get; set; }
            [DataMember(Name = "value")] 
            public string Object { get; set; }
        }

        /// <summary>
        /// Written by Init and read by ConstructTermGraph; indexer assignment overwrites existing
        /// keys, so calling Init again does not fail on duplicates.
        /// </summary>
        private Dictionary<string, string> builtinNodeNames = new Dictionary<string, string>();

        /// <summary>
        /// A constructor that exposes the information that is needed to create the <see cref="Thesaurus" />.
        /// The parameter is a dictionary of strings as the constructor has to be executed in library management mode (<see cref="VaultApplicationBase"/> is not instantiated).
        /// </summary>
        public TerminologyResourceFileJson(Dictionary<string, string> configuration) : base(configuration) { }

        /// <inheritdoc/>
        public override void Init()
        {
            builtinNodeNames["_term"] = Name.Term.Id.Value;
            builtinNodeNames["_class"] = Name.Class.Id.Value;
            builtinNodeNames["_type"] = Name.Type.Id.Value;
            builtinNodeNames["_hasSpecialization"] = Relation.HasSpecialization.Value;
            builtinNodeNames["_hasGeneralization"] = Relation.HasGeneralization.Value;
            builtinNodeNames["_hasInstance"] = Relation.HasInstance.Value;
            builtinNodeNames["_hasAttribute"] = Relation.HasAttribute.Value;
            builtinNodeNames["_hasSynonym"] = Relation.HasSynonym.Value;
            builtinNodeNames["_hasName"] = Relation.HasName.Value;
            builtinNodeNames["_hasDescription"] = Relation.HasDescription.Value;
            builtinNodeNames["_hasValueDataType"] = Relation.HasValueDataType.Value;
            // When the configuration has no FileName key, null is passed on as the resource name.
            var fileName = Configuration.ContainsKey(ConfigurationSettings.FileName) ? Configuration[ConfigurationSettings.FileName] : null;
            this.InitFromFile(fileName);
        }

        private void InitFromFile(string fileName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The name must match a full manifest resource name; GetManifestResourceStream returns
            // null when nothing matches.
            var stream = assembly.GetManifestResourceStream(fileName);
            var JSONSerializer = new DataContractJsonSerializer(typeof(TerminologySerializer), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            var ontology = (TerminologySerializer)JSONSerializer.ReadObject(stream);
            stream?.Close();

            Thesaurus.QualifiedName = ontology.QualifiedName;
            Thesaurus.DisplayName = ontology.DisplayName;
            Thesaurus.Description = ontology.Description;
            ConstructTermGraph(ontology.Triples);
        }

        private void ConstructTermGraph(List<TripleSerializer> triples)
        {
            foreach (var triple in triples)
            {
                var subject = triple.Subject;
                var predicate = triple.Predicate;
                var obj = triple.Object;
                // Only a whole-value match is replaced, and each of the three positions is checked
                // on its own; for example "_hasInstance" becomes Relation.HasInstance.Value while
                // "Car" stays "Car".
                if (this.builtinNodeNames.ContainsKey(subject))
                {
                    subject = this.builtinNodeNames[subject];
                }

                if (this.builtinNodeNames.ContainsKey(predicate))
                {
                    predicate = this.builtinNodeNames[predicate];
                }

                if (this.builtinNodeNames.ContainsKey(obj))
                {
                    obj = this.builtinNodeNames[obj];
                }

                Thesaurus.Graph.AddTriple(subject, predicate, obj);

                // The check uses the already replaced subject, so a triple written with "_class"
                // as its subject also links the graph root to the class node; this is done for
                // every such triple, not once.
                if (subject == Name.Class.Id.Value)
                {
                    Thesaurus.Graph.AddTriple(Thesaurus.Graph.RootSubject, Relation.HasInstance.Value, Name.Class.Id.Value);
                }

                if (subject == Name.Type.Id.Value)
                {
                    Thesaurus.Graph.AddTriple(Thesaurus.Graph.RootSubject, Relation.HasInstance.Value, Name.Type.Id.Value);
                }

                // The map has no placeholder for the attribute node, so this matches only when the
                // file spells out the full attribute identifier as the subject.
                if (subject == Name.Attribute.Id.Value)
                {
                    Thesaurus.Graph.AddTriple(Thesaurus.Graph.RootSubject, Relation.HasInstance.Value, Name.Attribute.Id.Value);
                }

                // For an attribute relation, the object is registered as an instance of the
                // attribute node, and that node is linked from the graph root.
                if (predicate == Relation.HasAttribute.Value)
                {
                    Thesaurus.Graph.AddTriple(Name.Attribute.Id.Value, Relation.HasInstance.Value, obj);
                    Thesaurus.Graph.AddTriple(Thesaurus.Graph.RootSubject, Relation.HasInstance.Value, Name.Attribute.Id.Value);
                }
            }
        }
    }
}
