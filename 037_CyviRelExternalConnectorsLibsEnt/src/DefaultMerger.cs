/*
 * Merges entity annotations whose occurrences normalize to the same key, which by default is the
 * occurrence text. Each new key stores a clone of the first annotation that produced it. Later
 * annotations with that key fold their occurrences into it: sources are joined where the Begin/End
 * span is identical, and other spans are added. Each merged annotation then gets collapsed
 * whitespace and the confidence of its best occurrence, and the results are put in position order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Model;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors
{
    public class DefaultMerger<T> : IMerger<T> where T : EntityAnnotation
    {
        public Func<EntityAnnotationOccurrence, string> Normalizer { get; set; }

        public DefaultMerger()
            : this(new Func<EntityAnnotationOccurrence, string>(t => t.Text)) { }

        public DefaultMerger(Func<EntityAnnotationOccurrence, string> normalizer)
        {
            Normalizer = normalizer;
        }

        public virtual List<T> Merge(List<T> input)
        {
            List<T> result = new List<T>();
            Dictionary<string, T> mergedByKey = new Dictionary<string, T>();

            foreach (T annotation in input)
            {
                // Keys first created by this annotation are skipped for its later occurrences,
                // because the stored clone already carries all of its occurrences.
                HashSet<string> addedKeys = new HashSet<string>();
                foreach (var occurrence in annotation.Occurrences)
                {
                    string normalized = Normalizer(occurrence);

                    if (!mergedByKey.ContainsKey(normalized))
                    {
                        mergedByKey.Add(normalized, (T)annotation.Clone());
                        addedKeys.Add(normalized);
                    }
                    else if (!addedKeys.Contains(normalized))
                    {
                        List<EntityAnnotationOccurrence> occurrences = mergedByKey[normalized].Occurrences;
                        bool foundMatch = false;
                        foreach (var existing in occurrences)
                        {
                            if (occurrence.Begin == existing.Begin && occurrence.End == existing.End)
                            {
                                foundMatch = true;                                
                                existing.Sources.AddRange(occurrence.Sources);
                                // Keeps the highest confidence seen: an existing 0.6 joined with
                                // sources at 0.6 and 0.8 becomes 0.8.
                                existing.Confidence = Math.Max(existing.Confidence, existing.Sources.Max(x => x.Confidence));
                                break;
                            }
                        }

                        if (!foundMatch)
                        {
                            occurrences.Add((EntityAnnotationOccurrence)occurrence.Clone());
                        }
                    }
                }
            }

            result.AddRange(mergedByKey.Values);

            foreach (T annotation in result)
            {
                try
                {
                    // remove unnecessary whitespaces (newlines etc.)
                    var whitespaceRegex = new Regex("\\s+", RegexOptions.None, TimeSpan.FromSeconds(2));
                    // Runs of any whitespace become one space; on a regex timeout the text is left
                    // unchanged.
                    annotation.Text = whitespaceRegex.Replace(annotation.Text, " ");
                }
                catch (RegexMatchTimeoutException) { }

                annotation.Confidence = annotation.Occurrences.Max(x => x.Confidence);
                annotation.Occurrences.Sort((o1, o2) => o1.Begin.CompareTo(o2.Begin));
            }

            // After the per-annotation sort, Occurrences[0] is each annotation's earliest span, so
            // results follow document order; every annotation needs at least one occurrence here.
            result.Sort((o1, o2) => o1.Occurrences[0].Begin.CompareTo(o2.Occurrences[0].Begin));

            return result;
        }
    }
}
