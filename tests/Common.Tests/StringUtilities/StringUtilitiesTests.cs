using System.Collections.Generic;
using System.Linq;
using CyviRel.ExternalConnectors.Libs.StringUtilities.Extensions;
using CyviRel.ExternalConnectors.Libs.StringUtilities.Search;
using Xunit;

namespace CyviRel.Tests.Common.StringUtilities
{
    public class StringUtilitiesTests
    {
        [Fact]
        public void RemovesDiacritics()
        {
            // Each accented letter is replaced by its base letter, and spaces and punctuation stay
            // where they are.
            Assert.Equal("Creme brulee a Sao Paulo", "Crème brûlée à São Paulo".RemoveDiacritics());
            // Whitespace-only input comes back unchanged. It is neither trimmed nor turned into
            // null.
            Assert.Equal("  ", "  ".RemoveDiacritics());
        }

        [Fact]
        public void LevenshteinCountsEditsAndDiacriticsAsHalf()
        {
            // Two substitutions (k→s, e→i) and one insertion (g) give 3.
            Assert.Equal(3, "kitten".LevenshteinDistance("sitting"));
            // Letters that differ only by a diacritic cost half an edit.
            Assert.Equal(0.5, "a".LevenshteinDistance("ä"));
            // A null source counts as empty, so the distance is the target's length, 4.
            Assert.Equal(4, ((string)null).LevenshteinDistance("abcd"));
            Assert.Equal(0, "same".LevenshteinDistance("same"));
        }

        [Fact]
        public void FindsDictionaryTermsOnWordBoundaries()
        {
            var options = new DictionaryMatcherOptions { EnableCaseSensitiveMatch = false };
            var matcher = new DictionaryMatcher(new[] { "New York", "York", "Zürich" }, options);

            var matches = matcher.Search("We fly from new  york to Yorkshire, then (zurich).").ToList();

            // Matches carry the text as written, not the dictionary term: the double space, the
            // lower case and the missing umlaut are kept. "Yorkshire" yields no match because
            // "York" ends inside a word there.
            Assert.Equal(new[] { "new  york", "york", "zurich" }, matches.Select(m => m.Word).ToArray());
            // "We fly from " is 12 characters. "york" inside "new  york" starts at 12 + 5 = 17, so
            // overlapping terms are both reported. The opening bracket before "zurich" counts as a
            // boundary.
            Assert.Equal(new[] { 12, 17, 42 }, matches.Select(m => m.Index).ToArray());
        }

        [Fact]
        public void DictionaryHonoursCaseLengthAndPatternLimit()
        {
            var caseSensitive = new DictionaryMatcher(new[] { "Oslo", "Rome" }, new DictionaryMatcherOptions());
            // Default options are case-sensitive, so "rome" does not match "Rome".
            Assert.Equal(new[] { "Oslo" }, caseSensitive.Search("Oslo and rome").Select(m => m.Word).ToArray());

            var limited = new DictionaryMatcher(new[] { "abc", "Bern", "Oslo" }, new DictionaryMatcherOptions { MaxNumberOfPatterns = 1 });
            // With a limit of one pattern, only Bern is found, although abc and Oslo also appear
            // in the text.
            Assert.Equal(new[] { "Bern" }, limited.Search("abc Bern Oslo").Select(m => m.Word).ToArray());

            // The space is dropped, the text is upper-cased and ß becomes SS.
            Assert.Equal("STRASSE", DictionaryMatcher.NormalizeText("Stra ße", new DictionaryMatcherOptions { EnableCaseSensitiveMatch = false }));
        }

        [Fact]
        public void ReplaceIgnoreCaseRunsWithoutLimitForAZeroTimeout()
        {
            // A zero timeout means no limit. Both spellings of foo are replaced.
            Assert.Equal("a x b x", "a Foo b foo".ReplaceIgnoreCase("foo", "x", System.TimeSpan.Zero));
        }
    }
}
