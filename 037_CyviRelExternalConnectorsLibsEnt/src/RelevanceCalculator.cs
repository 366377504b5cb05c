/*
 * Scores each annotation by where its first occurrence begins relative to the text length,
 * favouring the start and the end of the text.
 */
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Model;
using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors
{
    public class RelevanceCalculator<T> where T : EntityAnnotation
    {
        public RelevanceCalculator() {}

        public void CalculateRelevance(String text, IEnumerable<T> annotations) 
        {
            foreach (T annotation in annotations)
            {
                CalculateRelevanceByPosition(text, annotation);
            }
        }

        private void CalculateRelevanceByPosition(string text, T annotation)
        {
            double relevanceScore = 0.1;
            double beginPos = annotation.Occurrences[0].Begin;
            double textLength = (double)text.Length;
            // Example on 1000 characters: Begin 100 gives 0.1 and relevance 0.9, Begin 900 gives
            // 0.9, and Begin 500 falls in the middle and keeps 0.1.
            double relativePosition = beginPos / textLength;

            if (relativePosition <= 0.35) {
                // 0-35% should have higher relevance
                relevanceScore = 1.0 - relativePosition;
            }
            else if (relativePosition >= 0.85)
            {
                // 85-100% should have higher relevance
                relevanceScore = relativePosition;
            }

            annotation.Relevance = relevanceScore;
        }
    }
}
