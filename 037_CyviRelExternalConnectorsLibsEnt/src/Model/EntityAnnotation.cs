/*
 * Holds one extracted entity: its representative text, type and scores, plus a list of
 * occurrences, each with a span, its own text and the sources that reported it. The full
 * constructor builds an annotation with exactly one occurrence and one source, all sharing the
 * given confidence. The Clone methods copy down through occurrences to sources, so a copy's lists
 * can be edited without touching the original's.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors.Model
{
    public class EntityAnnotation : ICloneable
    {
        public string Text { get; set; }
        public string Type { get; set; }
        public double Confidence { get; set; }
        public double Relevance { get; set; }
        public List<EntityAnnotationOccurrence> Occurrences { get; set; }

        public EntityAnnotation() { }

        /// <summary>
        /// Delegates with Begin and End of -1, which gives an occurrence with no position in the
        /// text. Relevance stays 0 in both constructors.
        /// </summary>
        public EntityAnnotation(string text, string type, string source, double confidence)
            : this(text, type, source, -1, -1, confidence)
        {
        }

        public EntityAnnotation(string text, string type, string source, int begin, int end, double confidence)
        {
            var source1 = new EntityAnnotationOccurrenceSource
            {
                Source = source,
                Confidence = confidence
            };

            var sources = new List<EntityAnnotationOccurrenceSource>();
            sources.Add(source1);

            var occurrence1 = new EntityAnnotationOccurrence
            {
                Text = text,
                Begin = begin,
                End = end,
                Sources = sources,
                Confidence = confidence
             };

            Type = type;
            Text = text;
            Occurrences = new List<EntityAnnotationOccurrence>();
            Occurrences.Add(occurrence1);
            Confidence = confidence;
        }

        /// <summary>
        /// Gathers Text and every occurrence's text into a case-sensitive set, so duplicates
        /// collapse but case variants stay: Text "Acme" with occurrences "Acme" and "ACME" gives
        /// {"Acme", "ACME"}. Occurrences must not be null, yet the parameterless constructor leaves
        /// it null.
        /// </summary>
        public HashSet<string> GetAllVariations()
        {
            var variations = new HashSet<string>() { Text };
            variations.UnionWith(Occurrences.Select(x => x.Text));
            return variations;
        }
        public virtual object Clone() =>
            new EntityAnnotation()
            {
                Text = Text,
                Type = Type,
                Confidence = Confidence,
                Relevance = Relevance,
                Occurrences = Occurrences.Select(t => (EntityAnnotationOccurrence)t.Clone()).ToList()
            };
    }

    public class EntityAnnotationOccurrence : ICloneable
    {
        public string Text { get; set; }
        public int Begin { get; set; }
        public int End { get; set; }
        public double Confidence { get; set; }
        public List<EntityAnnotationOccurrenceSource> Sources { get; set; }
        /// <summary>
        /// Marks an occurrence whose text must not have its suffix stripped again during
        /// organization merging. Clone carries the flag over.
        /// </summary>
        internal bool IsFinal { get; set; }


        public object Clone()
        {
            return new EntityAnnotationOccurrence()
            {
                Text = Text,
                Begin = Begin,
                End = End,
                Confidence = Confidence,
                Sources = Sources.Select(t => (EntityAnnotationOccurrenceSource)t.Clone()).ToList(),
                IsFinal = IsFinal
            };
        }
    }

    public class EntityAnnotationOccurrenceSource
    {
        public string Source { get; set; }
        public double Confidence { get; set; }
        public object Clone()
        {
            return new EntityAnnotationOccurrenceSource
            {
                Source = Source,
                Confidence = Confidence
            };
        }
    }
}
