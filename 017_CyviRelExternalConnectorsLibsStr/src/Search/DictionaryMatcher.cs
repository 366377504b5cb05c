using Ganss.Text;
using CyviRel.ExternalConnectors.Libs.StringUtilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CyviRel.ExternalConnectors.Libs.StringUtilities.Search
{
    /// <summary>
    /// Provides functionality for matching a dictionary of search terms against input text using the Aho-Corasick
    /// algorithm. Supports normalization and boundary checking.
    /// </summary>
    /// <remarks>DictionaryMatcher enables efficient multi-pattern searching, making it suitable for applications
    /// such as keyword spotting, spam filtering, or entity recognition where many terms must be matched quickly. The
    /// matcher can be configured to ignore diacritics and to restrict matches to specific left and right boundary
    /// characters. Additional state can be attached for advanced scenarios. This class is not thread-safe; concurrent
    /// access requires external synchronization.</remarks>
    public class DictionaryMatcher
    {
        /// <summary>
        /// Built once in the constructor from normalized terms, so later changes to the options
        /// object's flags do not reach the stored patterns, while Search still reads the current
        /// options.
        /// </summary>
        private readonly AhoCorasick internalState;
        private readonly DictionaryMatcherOptions options;
        private readonly Dictionary<string, object> additionalState;

        /// <summary>
        /// Initializes a new instance of the <see cref="DictionaryMatcher"/> class with the specified search terms and
        /// matching options.
        /// </summary>
        /// <param name="searchTerms">A collection of search terms to be matched. Each term represents a pattern to search for in the input text.</param>
        /// <param name="options">The options that control how matching is performed, such as case sensitivity and diacritic handling.</param>
        public DictionaryMatcher(IEnumerable<string> searchTerms, DictionaryMatcherOptions options)
        {
            // Must be assigned before BuildInternalState, which reads options for normalization,
            // length filtering and the pattern limit.
            this.options = options;
            this.internalState = BuildInternalState(searchTerms);
            this.additionalState = new Dictionary<string, object>();
        }

        /// <summary>
        /// Searches the input text for pattern matches according to the current configuration and returns the results.
        /// </summary>
        /// <param name="searchText">The text to be searched for patterns. The method analyzes this string to find all occurrences of the matching
        /// rules.</param>
        /// <returns>An enumerable collection of matches found in the input text. Each match includes information about the
        /// matched pattern and its location. Returns an empty collection if no patterns are found.</returns>
        public IEnumerable<WordMatch> Search(string searchText)
        {
            // Filled by NormalizeText with one original-text index per normalized character;
            // MapToOriginal relies on it to restore positions.
            List<int> textMapping = null;
            var textNormalized = NormalizeText(searchText, out textMapping);
            // The result is lazy: matching, mapping and boundary checks run only when the caller
            // enumerates, and again on each enumeration.
            return internalState
                .Search(textNormalized)
                .Select(match => MapToOriginal(match, searchText, textMapping))
                .Where(match => CheckBoundaries(match, searchText));
        }

        /// <summary>
        /// Terms pass through the same normalization as searched text; otherwise accented,
        /// lowercase or spaced terms could never match.
        /// </summary>
        private AhoCorasick BuildInternalState(IEnumerable<string> searchTerms)
        {
            var normalizedTerms = searchTerms
                .Select(NormalizeText)
                .Where(x => x.Length >= options.MinPatternLength);
            // Zero or a negative value means no limit. Take runs after the length filter, so only
            // terms that pass the filter count toward the limit.
            if (options.MaxNumberOfPatterns > 0)
            {
                normalizedTerms = normalizedTerms
                    .Take(options.MaxNumberOfPatterns);
            }

            return new AhoCorasick(normalizedTerms);
        }

        private string NormalizeText(string originalWord)
        {
            return NormalizeText(originalWord, options);
        }

        private string NormalizeText(string originalWord, out List<int> indexMapping)
        {
            return NormalizeText(originalWord, options, out indexMapping);
        }

        /// <summary>
        /// Normalizes the specified text according to the provided options and returns the normalized string.
        /// </summary>
        /// <remarks>Normalization may include operations such as removing whitespace and control characters,
        /// converting to uppercase, or replacing diacritics, depending on the values set in the options parameter. The
        /// normalization process does not modify the original input string.</remarks>
        /// <param name="originalWord">The text to normalize. Cannot be null.</param>
        /// <param name="options">The options that control how the text is normalized. Cannot be null.</param>
        /// <returns>A normalized version of the input text, formatted according to the specified options.</returns>
        public static string NormalizeText(string originalWord, DictionaryMatcherOptions options)
        {
            List<int> _;
            return NormalizeText(originalWord, options, out _);
        }

        /// <summary>
        /// The source text can contain the characters that need to be ignored, but those that
        /// participate in pattern comparison must be removed within the pattern by normalizing it using the same
        /// transformations (remove diacritics etc). Because of this, we must maintain the resulting string's
        /// relation to the original string so that it can be restored into its original form.
        /// </summary>
        private static string NormalizeText(string originalWord, DictionaryMatcherOptions options, out List<int> indexMapping)
        {
            // Characters from CharacterWhiteList are dropped from both terms and text, the same as
            // whitespace and control characters.
            var invalidChars = new HashSet<char>();
            if (options.CharacterWhiteList != null)
            {
                invalidChars.UnionWith(options.CharacterWhiteList);
            }

            string source = originalWord;
            var target = new StringBuilder(source.Length);
            indexMapping = new List<int>(source.Length);
            // encoding 819 is iso8859 latin-1
            DiacriticsExtensions.GetDiacriticSettingsForCodepage(DiacriticsExtensions.Iso8859CodePage.Latin1, out string[] diacriticMap, out int diacriticMapBase, out int diacriticMapTop);
            for (var i = 0; i < source.Length; i++)
            {
                var ch = source[i];

                // Dropped characters get no mapping entry, so the normalized string and
                // indexMapping always have the same length.
                if (IsValidCharacter(ch, invalidChars))
                {
                    var diacriticsTotalLengthGrowth = 0;
                    // source: "ä"
                    // ignored diacritics: "a"
                    // enabled case sensitivity: "a"
                    // disabled case sensitivity: "A"
                    var stringToAppend = options.IgnoreDiacritics ?
                        ch.ReplaceDiacritic(diacriticMap, diacriticMapBase, diacriticMapTop, out diacriticsTotalLengthGrowth)
                        : ch.ToString();

                    if (!options.EnableCaseSensitiveMatch)
                    {
                        // Upper-casing runs after diacritic replacement, so "þ" becomes "th" and
                        // then "TH".
                        stringToAppend = stringToAppend.ToUpperInvariant();
                    }

                    // since 'ß' can be normalized into 'ss', thus making the resulting string one character longer,
                    // the indexMapping must be updated accordingly.
                    target.Append(stringToAppend);
                    // A character that expands adds its source index once per output character.
                    // Example: "aß" gives "ass" with mapping [0,1,1].
                    for (var d = 0; d < stringToAppend.Length; ++d)
                    {
                        indexMapping.Add(i);
                    }
                }
            }

            return target.ToString();
        }

        private static bool IsValidCharacter(char c, HashSet<char> invalidCharacters)
        {
            return !invalidCharacters.Contains(c) && !char.IsWhiteSpace(c) && !char.IsControl(c);
        }

        /// <summary>
        /// Example: text "a b", normalized "ab" with mapping [0,2]. A match at 0 of length 2 gives
        /// end 2+1=3, so the returned Word is "a b", including the removed space.
        /// </summary>
        private WordMatch MapToOriginal(
            WordMatch match,
            string originalText,
            List<int> textMapping)
        {
            // Map original index of search word from "mapping array" which saves the original index in where normalized text starts
            var originalIndex = textMapping[match.Index];
            // Takes the last normalized character's source index, so an expanded character such as
            // 'ß' is kept whole even when the match ends in the middle of its expansion.
            var originalEndIndex = textMapping[match.Index + match.Word.Length - 1] + 1 /* endindex must be exclusive (one char past from the last char) */;

            match.Index = originalIndex;
            match.Word = originalText.Substring(originalIndex, originalEndIndex - originalIndex);

            return match;
        }

        private bool CheckBoundaries(WordMatch match, string searchText)
        {
            var leftIndex = match.Index;
            var rightIndex = match.Index + match.Word.Length;

            // A match at the very start of the text needs no left boundary character.
            if (leftIndex > 0 && !options.LeftBoundaryWhiteList.Contains(searchText[leftIndex - 1]))
            {
                return false;
            }
            // A match that ends exactly at the end of the text needs no right boundary character.
            if (searchText.Length > rightIndex && !options.RightBoundaryWhiteList.Contains(searchText[rightIndex]))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds a key and associated state data as additional state to the current context.
        /// </summary>
        /// <remarks>This method allows you to store user defined objects under a specified key. If a
        /// value already exists for the given key, it will be overwritten with the new value.</remarks>
        /// <param name="key">The string key identifying the additional state. This key is used to retrieve the associated data later.</param>
        /// <param name="data">The object containing the additional state to associate with the specified key.</param>
        public void AddAdditionalState(string key, object data)
        {
            additionalState[key] = data;
        }

        /// <summary>
        /// Retrieves additional state data associated with the specified key and returns it as the requested type.
        /// </summary>
        /// <param name="key">The key used to identify the additional state value to retrieve. The key must uniquely correspond to a stored state
        /// entry.</param>
        /// <returns>The value associated with the specified key, cast to type <typeparamref name="T"/>. Returns <see
        /// langword="null"/> if no value exists for the given key.</returns>
        public T GetAdditionalState<T>(string key)
        {
            if (additionalState.TryGetValue(key, out object value))
            {
                // Throws InvalidCastException when the stored value is not a T. A missing key
                // returns default(T), which is 0 or false for value types, not null.
                return (T)value;
            }

            return default(T);
        }
    }
}
