using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectors.Libs.StringUtilities.Search
{
    /// <summary>
    /// Represents configuration options for dictionary matching operations, controlling case sensitivity, pattern
    /// length requirements, diacritic handling, and boundary validation.
    /// </summary>
    /// <remarks>Use this class to customize how dictionary matching is performed, such as specifying minimum
    /// pattern length, enabling or disabling case-sensitive matching, controlling diacritic normalization, or
    /// restricting allowed boundary characters. Limiting the number of patterns and enforcing boundary checks can help
    /// improve performance and accuracy when processing large datasets. All properties are initialized to common
    /// default values suitable for typical scenarios.</remarks>
    public class DictionaryMatcherOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether case-sensitive matching is enabled.
        /// The default is True, case-sensitive.
        /// </summary>
        public bool EnableCaseSensitiveMatch { get; set; } = true;

        /// <summary>
        /// Gets or sets the minimum length of a pattern that can be added. Shorter ones are ignored.
        /// The default is 4.
        /// </summary>
        public int MinPatternLength { get; set; } = 4;

        /// <summary>
        /// Maximum number of patterns that are added.
        /// The default is 200 000.
        /// </summary>
        public int MaxNumberOfPatterns { get; set; } = 200000;

        /// <summary>
        /// Gets or sets a value indicating whether diacritic characters are ignored during string comparison or matching
        /// operations.
        /// </summary>
        public bool IgnoreDiacritics { get; set; } = true;

        /// <summary>
        /// Characters that are never added into dictionary nor matched.
        /// </summary>
        public HashSet<char> CharacterWhiteList { get; set; } = new HashSet<char>();

        /// <summary>
        /// Left boundary whitelist contains all the characters that are accepted to the left of a potential match.
        /// If the potential match (string found using the given dictionary) is found from the start of the
        /// input text, then no left boundaries are needed.
        /// </summary>
        public HashSet<char> LeftBoundaryWhiteList { get; set; } = new HashSet<char>()
        {
            '(',
            ' ',
            '\'',
            '/',
            '\\',
            '\n',
            '\r',
            ',',
            '.',
            '!',
            '?',
            ';',
            ':',
            '"',
            '#',
            '@',
            '<',
            '\t',
            '_'
        };
        /// <summary>
        /// Right boundary whitelist contains all the characters that are accepted to the right of a potential match.
        /// If the potential match (string found using the given dictionary) is found from the end of the
        /// input text, then no right boundaries are needed.
        /// </summary>
        public HashSet<char> RightBoundaryWhiteList { get; set; } = new HashSet<char>()
        {
            ')',
            ' ',
            '\'',
            '/',
            '\\',
            '\n',
            '\r',
            ',',
            '.',
            '!',
            '?',
            ';',
            ':',
            '"',
            '#',
            '@',
            '>',
            '\t',
            '_'
        };
        
    }
}
