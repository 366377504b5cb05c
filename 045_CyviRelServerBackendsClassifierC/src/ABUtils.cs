/*
 * Compares two classification results loosely rather than exactly, by checking their error labels,
 * their flat classification lists and their per-property model classifications. A result pair
 * counts as equal only if all three checks agree. Lists are paired by class label after sorting,
 * and each pair is matched on label, on the recommended flag, and on which side of the confidence
 * threshold each confidence falls. At every level two nulls count as equal, while one null and one
 * non-null do not.
 */
using CyviRel.ServerBackends.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ServerBackends.ClassifierClient
{
    public static class ABUtils
    {
        // for classification precision is more important, although we do not want to miss potentially highly relevant category
        private static readonly double suggestionConfidenceThreshold = 0.85;

        /// <summary>
        /// Compares given results based on errors and order of classes.
        /// When both null returns true.
        /// </summary>
        /// <param name="result1"></param>
        /// <param name="result2"></param>
        /// <returns></returns>
        public static bool ApproximatelyEquals(MultinomialClassificationResult result1, MultinomialClassificationResult result2)
        {
            if (result1 == null && result2 == null)
            {
                return true;
            }

            if ( (result1 == null && result2 != null) ||
                 (result1 != null && result2 == null) )
            {
                return false;
            }

            // All three checks are computed before being combined, so each nested comparison runs
            // even when an earlier one has already failed.
            var hasSameErrors = result1.errorLabels.Equivalent(result2.errorLabels);
            var classificationResults = ApproximatelyEquivalent(result1.Classifications, result2.Classifications);
            var modelClassifications = DictionaryApproximatelyEquivalent(result1.ModelClassifications, result2.ModelClassifications);

            return hasSameErrors && classificationResults && modelClassifications;
        }

        /// <summary>
        /// Compares given results based on order of classes and property ids.
        /// When both null returns true.
        /// </summary>
        /// <param name="ours"></param>
        /// <param name="theirs"></param>
        /// <returns></returns>
        public static bool DictionaryApproximatelyEquivalent(Dictionary<string, List<NominalClassificationResult>> ours, Dictionary<string, List<NominalClassificationResult>> theirs)
        {
            if (ours == null && theirs == null)
            {
                return true;
            }
            else if ( (ours == null && theirs != null) ||
                      (ours != null && theirs == null) )
            {
                return false;
            }

            // Two empty dictionaries match before the key comparison runs.
            if (ours.Count == 0 && theirs.Count == 0)
            {
                return true;
            }

            if (!ours.Keys.Equivalent(theirs.Keys))
            {
                return false;
            }

            foreach(var pair in ours)
            {
                var outValue = default(List<NominalClassificationResult>);

                // The key sets were already compared, so this lookup should find the key. A miss
                // still yields false instead of comparing against a null list.
                if (!theirs.TryGetValue(pair.Key, out outValue))
                {
                    return false;
                }

                if (!ApproximatelyEquivalent(pair.Value, outValue))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares given classifications ordered by class label.
        /// </summary>
        /// <param name="classificationResults1"></param>
        /// <param name="classificationResults2"></param>
        /// <returns>true if classifications match else false.</returns>
        public static bool ApproximatelyEquivalent(List<NominalClassificationResult> classificationResults1, List<NominalClassificationResult> classificationResults2)
        {
            if(classificationResults1 == null && classificationResults2 == null)
            {
                return true;
            }
            else if(classificationResults1 == null && classificationResults2 != null ||
                     classificationResults1 != null && classificationResults2 == null)
            {
                return false;
            }

            // This check is needed because Zip stops at the end of the shorter sequence. Without
            // it, extra entries in the longer list would be ignored and the lists would wrongly
            // match.
            if (classificationResults1.Count != classificationResults2.Count)
            {
                return false;
            }

            bool equivalent = true;
            // Both lists are sorted by label so the order returned by the service does not matter.
            // Items are then paired by position, so duplicate labels pair up in their sorted
            // order.
            foreach(var pair in classificationResults1.OrderBy(c => c.ClassLabel).Zip(classificationResults2.OrderBy(c => c.ClassLabel), (x, y) => Tuple.Create(x, y)).ToList())
            {
                if(!AreResultsCloseEnough(pair.Item1, pair.Item2))
                {
                    equivalent = false;
                    break;
                }
            }

            return equivalent;
        }
             
        public static bool AreResultsCloseEnough(NominalClassificationResult result1, NominalClassificationResult result2)
        {
            if (result1 == null && result2 == null)
            {
                return true;
            }
            else if (result1 == null && result2 != null ||
                     result1 != null && result2 == null)
            {
                return false;
            }

            var haveSameLabel = result1.ClassLabel == result2.ClassLabel;
            // Raw confidence values are never compared directly. For example, 0.90 vs 0.95 match
            // and 0.20 vs 0.80 match, but 0.80 vs 0.90 do not.
            var haveSameConfidence = HasSameSuggestion(result1.Confidence, result2.Confidence);
            var hasSameRecommendation = result1.Recommended == result2.Recommended;

            return haveSameLabel && haveSameConfidence && hasSameRecommendation;
        }

        private static bool HasSameSuggestion(double confidence1, double confidence2)
        {
            return 
                (confidence1 >= suggestionConfidenceThreshold && confidence2 >= suggestionConfidenceThreshold) || // both are above threshold (recommended)
                (confidence1 < suggestionConfidenceThreshold && confidence2 < suggestionConfidenceThreshold); // both are below threshold (suggested)
        }
    }
}
