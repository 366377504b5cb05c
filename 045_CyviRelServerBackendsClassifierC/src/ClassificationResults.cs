/*
 * Holds classifier output as labelled confidences grouped per model key, and picks the strongest
 * suggestion for a value list. Add files every result into the list for its key in
 * ModelClassifications, creating that list on first use, and the first list ever created is also
 * exposed through Classifications. Equality and hashing on both result types compare values, and
 * the dictionary hash walks model keys in sorted order. The extension method scans the lists under
 * all keys and reads semicolon-separated class labels to find the best match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.ServerBackends.Common.Utils;

namespace CyviRel.ServerBackends.ClassifierClient
{
    [Serializable()]
    public class MultinomialClassificationResult
    {
        /// <summary>
        /// Used to temporarily store errors that occurred during classification
        /// or training.
        /// </summary>
        public List<string> errorLabels = new List<string>();

        /// <summary>
        /// Map from model keyed by (property ID, language) to classes and confidences.
        /// </summary>
        public Dictionary<string, List<NominalClassificationResult>> ModelClassifications { get; private set; } = new Dictionary<string, List<NominalClassificationResult>>();

        // Keep a cache of the first model classifications so that we don't have to traverse
        // the ModelClassifications dictionary to get the first one value because that's
        // a bit slower.
        public List<NominalClassificationResult> Classifications { get; set; }

        /// <summary>
        /// Convenience overload that wraps the label and confidence in a new result, leaving
        /// Recommended false, and files it under propertyId.
        /// </summary>
        public void Add( string propertyId, string classLabel, double confidence )
        {
            var addable = new NominalClassificationResult( classLabel, confidence );
            Add( propertyId, addable );
        }

        public void Add( string propertyId, NominalClassificationResult nomClassResult )
        {
            // A list is created and stored only the first time a key is seen, so repeated calls
            // for the same propertyId append to one list.
            if( false == ModelClassifications.TryGetValue( propertyId, out var thisPropertysNominal ) )
            {
                thisPropertysNominal = new List<NominalClassificationResult>();
                ModelClassifications.Add( propertyId, thisPropertysNominal );

                // The first list ever created is shared by reference with Classifications, so
                // later Adds under that same key show up there too; lists for other keys never
                // replace it.
                if( null == Classifications )
                    Classifications = thisPropertysNominal;
            }

            thisPropertysNominal.Add( nomClassResult );
        }

        public override bool Equals( object obj )
        {
            var other = obj as MultinomialClassificationResult;
            if( null == other )
                return false;

            // Both the cached first list and the whole dictionary must match, with the list
            // compared through the Equivalent extension.
            if( false == Classifications.Equivalent( other.Classifications ) )
                return false;

            if( false == DictionaryEquivalent( ModelClassifications, other.ModelClassifications ) )
                return false;

            return true;
        }

        /// <summary>
        /// Null on both sides counts as equal and null on one side as unequal, and two empty
        /// dictionaries return early. Otherwise the key sets must be equivalent, and each key's
        /// list must be equivalent to the list under the same key on the other side.
        /// </summary>
        private bool DictionaryEquivalent( Dictionary<string, List<NominalClassificationResult>> ours,
            Dictionary<string, List<NominalClassificationResult>> theirs )
        {
            if( null == ours && null == theirs )
                return true;

            if( ( null == ours && null != theirs )
                || ( null != ours && null == theirs ) )
            {
                return false;
            }

            if( 0 == ours.Count && 0 == theirs.Count )
                return true;

            var ourKeys = ours.Keys;
            var theirKeys = theirs.Keys;

            if( false == ourKeys.Equivalent( theirKeys ) )
                return false;

            foreach( var kvp in ours )
            {
                var ourProp = kvp.Key;
                var ourValue = kvp.Value;

                if( false == theirs.TryGetValue( ourProp, out var theirValue ) )
                    return false;

                if( false == ourValue.Equivalent( theirValue ) )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Combines the cached first list and the dictionary hash with the same multiply-and-add
        /// step used by the other hash methods.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 1990070099;
            hash = hash * -1521134295 + Classifications.GetCombinedHashCode( true, false );
            hash = hash * -1521134295 + GetModelClassificationsHashCode();
            return hash;
        }

        private int GetModelClassificationsHashCode()
        {
            if( null == ModelClassifications )
                return 0;

            int hash = 2094932061;

            // Keys are copied and sorted because Dictionary enumeration order is not guaranteed;
            // without sorting, two equal dictionaries filled in different orders could hash
            // differently.
            var modelLangs = ModelClassifications.Keys.ToList();
            modelLangs.Sort();

            foreach( var modelKey in modelLangs )
            {
                hash = hash * -1521134295 + modelKey.GetHashCode();
                hash = hash * -1521134295 + ModelClassifications[modelKey].GetCombinedHashCode( true, false );
            }

            return hash;
        }
    }

    public static class MultinomialClassificationResultExtensions
    {
        /// <summary>
        /// A value-list label must have exactly six semicolon-separated fields: zero-based field 4
        /// holds the value list ID and field 5 the value item list ID.
        /// </summary>
        const int SsvLength = 6;

        /// <summary>
        /// Returns false with both outputs set to zero when there are no lists, no label matches,
        /// or field 5 is not an integer.
        /// </summary>
        public static bool TryGetTopSuggestionForValueList( this MultinomialClassificationResult results, int valueListId, out int valueItemListId, out double confidence )
        {
            if ( false == results.ModelClassifications.Values.Any() )
            {
                valueItemListId = 0; confidence = 0;
                return false;
            }

            // Example: with valueListId 12, the labels a;b;c;d;12;34 at 0.7 and a;b;c;d;12;35 at
            // 0.9 both pass the filter, and Aggregate keeps the 0.9 one, giving valueItemListId
            // 35. On equal confidence the later element wins because the comparison is strict.
            // When nothing passes, DefaultIfEmpty yields a single null, which Aggregate returns
            // unchanged.
            var best = results.ModelClassifications.Values
                .SelectMany( x => x )
                .Where( ncr =>
                {
                    // Check if the classification result is in the valueListId
                    var splitClass = ncr.ClassLabel.Split( ';' );
                    return splitClass.Length == SsvLength && splitClass[4] == valueListId.ToString();
                } )
                .DefaultIfEmpty()
                .Aggregate( ( a, b ) => a.Confidence > b.Confidence ? a : b );

            // The null check catches the no-match case above; indexing field 5 is in range because
            // only six-field labels passed the filter.
            if ( best != null && best.ClassLabel != null && int.TryParse( best.ClassLabel.Split( ';' )[5], out valueItemListId ) )
            {
                confidence = best.Confidence;
                return true;
            }

            valueItemListId = 0; confidence = 0;
            return false;
        }
    }

    /// <summary>
    /// One class label with its confidence and a Recommended flag, equated and ordered by all three
    /// fields.
    /// </summary>
    [Serializable()]
    public class NominalClassificationResult : IComparable, IComparable<NominalClassificationResult>
    {
        public string ClassLabel { get; set; }
        public double Confidence { get; set; }
        public bool Recommended { get; set; }
        public NominalClassificationResult( string classLabel, double confidence )
        {
            this.ClassLabel = classLabel;
            this.Confidence = confidence;
        }
        public NominalClassificationResult()
        {
        }
        public override bool Equals( object obj )
        {
            var other = obj as NominalClassificationResult;

            if( null == other )
                return false;

            if( this.ClassLabel != other.ClassLabel )
                return false;

            // double.Equals is used rather than ==, so two NaN confidences count as equal here.
            if( false == this.Confidence.Equals( other.Confidence ) )
                return false;

            if( this.Recommended != other.Recommended )
                return false;

            return true;
        }
        public override int GetHashCode()
        {
            int hash = 674374588;
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode( ClassLabel );
            hash = hash * -1521134295 + Confidence.GetHashCode();
            hash = hash * -1521134295 + Recommended.GetHashCode();
            return hash;
        }
        /// <summary>
        /// A null argument sorts before this instance, and any other type makes this instance sort
        /// first.
        /// </summary>
        public int CompareTo( object other )
        {
            if( null == other )
                return 1;

            if( other is NominalClassificationResult )
                return CompareTo( (NominalClassificationResult)other );

            return -1;
        }
        /// <summary>
        /// Orders by label with culture-sensitive String.Compare, then by confidence ascending,
        /// then with Recommended false before true.
        /// </summary>
        public int CompareTo( NominalClassificationResult other )
        {
            if( null == other )
                return 1;

            int diff = String.Compare( ClassLabel, other.ClassLabel );
            if( 0 != diff )
                return diff;

            diff = Confidence.CompareTo( other.Confidence );
            if( 0 != diff )
                return diff;

            return Recommended.CompareTo( other.Recommended );
        }
    }
}
