/*
 * Serializable form of SearchEngineOptions holding the chosen engine and nested IDOL options as
 * DataMember values; the overrides return them and the copy constructor converts any
 * SearchEngineOptions, wrapping the IDOL options in a serializable copy.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class SerializableSearchEngineOptions : SearchEngineOptions
    {
        [DataMember(Name = nameof(Engine), EmitDefaultValue = false)]
        public SearchEngine EngineData { get; set; }

        [DataMember(Name = nameof(Idol), EmitDefaultValue = false)]
        public SerializableIdolOptions IdolData { get; set; }

        public override SearchEngine Engine => EngineData;

        public override IdolOptions Idol => IdolData;

        public SerializableSearchEngineOptions()
        {
        }

        public SerializableSearchEngineOptions(SearchEngineOptions local)
        {
            EngineData = local.Engine;
            // A null Idol stays null and is omitted when written; any other value is copied
            // through SerializableIdolOptions.
            IdolData = local.Idol == null ? null : new SerializableIdolOptions(local.Idol);
        }
    }
}
