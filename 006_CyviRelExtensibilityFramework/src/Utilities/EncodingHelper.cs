using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyviRel.Extensibility.Framework.Utilities
{
    /// <summary>
    /// Options for encoding and decoding strings.
    /// </summary>
    public class EncodingOptions
    {
        /// <summary>
        /// The placeholder in the format of the encoded strings.
        /// </summary>
        public static readonly string Placeholder = "{0}";

        /// <summary>
        /// The mode of the encoding options.
        /// </summary>
        public enum EncodeMode
        {
            /// <summary>
            /// Specify which characters to encode.
            /// </summary>
            EncodeSpecifiedCharacters, 

            /// <summary>
            /// Specify which characters <b>not</b> to encode.
            /// </summary>
            EncodeAllButSpecifiedCharacters
        };

        /// <summary>
        /// Gets or sets the encode mode of the options.
        /// </summary>
        public EncodeMode Mode { get; set; }

        /// <summary>
        /// A list of single character strings to apply the encoding to.
        /// </summary>
        public List<string> Characters { get; } = new List<string>();

        /// <summary>
        /// Gets or sets the format of the encoded strings. 
        /// For example: "<![CDATA[{0}]]>" is formatted as "&lt;![CDATA[12345AB]]&gt;".
        /// The format must include the placeholder (<see cref="Placeholder"/>).
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Gets the CustomResolver used for the encoding mode 
        /// to determine if the character should be encoded.
        /// </summary>
        public Func<string, int, bool> CustomEncodeResolver { get; }

        /// <summary>
        /// Gets or sets a list of strings that should always be encoded.
        /// </summary>
        public List<string> AlwaysEncodedStrings { get; } = new List<string>();

        /// <summary>
        /// Regexp pattern retrieving the hexadecimal from the encoding.
        /// </summary>
        internal string RegexPatternForRetrievingHex { get; }

        /// <summary>
        /// Constructs a new <see cref="EncodingOptions"/>.
        /// </summary>
        /// <param name="characters">List of characters to encode or not to encode.</param>
        /// <param name="mode">Encoding mode.</param>
        /// <param name="format">The format of the encoded strings. Must include the placeholder (<see cref="Placeholder"/>).</param>
        /// <param name="alwaysEncodedStrings">List of strings that should always be encoded, no matter what settings.</param>
        /// <param name="encodeResolver">If the string should always be encoded, determine manually by inputting the string that contains the character and the index of the character.</param>
        public EncodingOptions(IEnumerable<string> characters, EncodeMode mode, string format, IEnumerable<string> alwaysEncodedStrings, Func<string, int, bool> encodeResolver)
        {
            // A null characters sequence throws here. The optional lists below keep their empty
            // defaults when null is passed.
            this.Characters = characters.ToList();
            this.Mode = mode;
            this.Format = format;

            if (alwaysEncodedStrings != null)
                this.AlwaysEncodedStrings = alwaysEncodedStrings.ToList();
            if (encodeResolver != null)
                this.CustomEncodeResolver = encodeResolver;

            this.RegexPatternForRetrievingHex = GetRegexPatternForRetrievingHex(this.Format);
        }

        /// <summary>
        /// Constructs a new <see cref="EncodingOptions"/>.
        /// </summary>
        /// <param name="characters">List of characters to encode or not to encode.</param>
        /// <param name="mode">Encoding mode.</param>
        /// <param name="tag">The format of the encoded strings. Must include the placeholder (<see cref="Placeholder"/>).</param>
        /// <param name="alwaysEncodedStrings">List of strings that should always be encoded, no matter what settings.</param>
        /// <param name="encodeResolver">If the string should always be encoded, determine manually by inputting the string that contains the character and the index of the character.</param>
        public EncodingOptions(IEnumerable<char> characters, EncodeMode mode, string tag, IEnumerable<string> alwaysEncodedStrings, Func<string, int, bool> encodeResolver)
        {
            // Each char becomes a one-character string, so surrogate pairs cannot be listed
            // through this overload.
            this.Characters = characters.Select(ch => new string(ch, 1)).ToList();
            this.Mode = mode;
            this.Format = tag;

            if (alwaysEncodedStrings != null)
                this.AlwaysEncodedStrings = alwaysEncodedStrings.ToList();
            if (encodeResolver != null)
                this.CustomEncodeResolver = encodeResolver;

            this.RegexPatternForRetrievingHex = GetRegexPatternForRetrievingHex(this.Format);
        }

        /// <summary>
        /// Constructs a new <see cref="EncodingOptions"/>.
        /// </summary>
        /// <param name="characters">List of characters to encode or not to encode.</param>
        /// <param name="mode">Encoding mode.</param>
        /// <param name="format">The format of the encoded strings. Must include the placeholder (<see cref="Placeholder"/>).</param>
        public EncodingOptions(IEnumerable<string> characters, EncodeMode mode, string format)
        {
            this.Characters = characters.ToList();
            this.Mode = mode;
            this.Format = format;

            this.RegexPatternForRetrievingHex = GetRegexPatternForRetrievingHex(this.Format);
        }

        /// <summary>
        /// Constructs a new <see cref="EncodingOptions"/>.
        /// </summary>
        /// <param name="characters">List of characters to encode or not to encode.</param>
        /// <param name="mode">Encoding mode.</param>
        /// <param name="tag">The format of the encoded strings. Must include the placeholder (<see cref="Placeholder"/>).</param>
        public EncodingOptions(IEnumerable<char> characters, EncodeMode mode, string tag)
        {
            this.Characters = characters.Select(ch => new string(ch, 1)).ToList();
            this.Mode = mode;
            this.Format = tag;

            this.RegexPatternForRetrievingHex = GetRegexPatternForRetrievingHex(this.Format);
        }

        /// <summary>
        /// Create a regular expression (regexp) pattern that finds the inevitable hexadecimal substring.
        /// </summary>
        /// <param name="placeholderFormat">The format of the encoded strings. Must include the placeholder (<see cref="Placeholder"/>).</param>
        private static string GetRegexPatternForRetrievingHex(string placeholderFormat)
        {
            // Doubled braces are collapsed before escaping, so the pattern matches literal tag
            // text. The escaped placeholder then becomes a capture group of 2 to 8 upper-case hex
            // characters, which is 1 to 4 UTF-8 bytes.
            return Regex.Escape(placeholderFormat.Replace("{{", "{").Replace("}}", "}"))
                .Replace(Regex.Escape(EncodingOptions.Placeholder), "(" + EncodingOptions.Placeholder + ")")
                .Replace(EncodingOptions.Placeholder, "[A-Z0-9]{2,8}");
        }
    }

    /// <summary>
    /// Helper class for encoding and decoding unicode strings.
    /// </summary>
    public static class EncodingHelper
    {
        /// <summary>
        /// Check if the input options are valid and throw an 
        /// exception if something is wrong.
        /// </summary>
        /// <param name="options">Options to validate.</param>
        public static void ValidateEncodingOptions(EncodingOptions options)
        {
            if (!options.Format.Contains(EncodingOptions.Placeholder))
            {
                throw new ArgumentException(
                    "The format property must contain the placeholder \"" + EncodingOptions.Placeholder + "\".");
            }
            var index = options.Format.IndexOf(EncodingOptions.Placeholder);
            // The placeholder may not be at either end of the format. Decoding relies on text on
            // both sides to delimit a token.
            if (index == 0 || index + EncodingOptions.Placeholder.Length == options.Format.Length)
            {
                throw new ArgumentException(
                    "The format property must have opening and closing tags.");
            }


            // This holds only the tag text around the placeholder, which the mode checks below
            // compare against the character list.
            var tagParts = options.Format.Replace(EncodingOptions.Placeholder, string.Empty);
            if (tagParts.Any(ch => char.IsHighSurrogate(ch) || char.IsLowSurrogate(ch)))
            {
                throw new ArgumentException(
                    "The format property cannot contain four-byte Unicode characters.");
            }

            // In whitelist mode the tag characters must themselves be encoded. Otherwise a literal
            // tag in the input could be decoded as a token.
            if (options.Mode == EncodingOptions.EncodeMode.EncodeAllButSpecifiedCharacters && 
                tagParts.Any(ch => options.Characters.Any(unicodeStr => unicodeStr[0] == ch)))
            {
                throw new ArgumentException(
                    "The whitelist cannot contain any characters included in the format property.");
            }

            if (options.Mode == EncodingOptions.EncodeMode.EncodeSpecifiedCharacters && 
                !tagParts.All(ch => options.Characters.Any(unicodeChar => unicodeChar[0] == ch)))
            {
                throw new ArgumentException(
                    "All the characters included in the format property must appear in the blacklist as well.");
            }

            var useUnfeasibleChar = false;

            // In whitelist mode every hex digit must be whitelisted, so the digits inside a token
            // are never encoded again.
            if (options.Mode == EncodingOptions.EncodeMode.EncodeAllButSpecifiedCharacters && 
                !"ABCDEF0123456789".All(ch => options.Characters.Any(unicodeChar => unicodeChar[0] == ch)))
            {
                useUnfeasibleChar = true;
            }

            if (options.Mode == EncodingOptions.EncodeMode.EncodeSpecifiedCharacters)
            {
                // In blacklist mode no hex digit may be listed, for the same reason.
                if (options.Characters.Any(ch => "ABCDEF0123456789".Contains(ch)))
                {
                    useUnfeasibleChar = true;
                }
            }

            if (useUnfeasibleChar)
                throw new ArgumentException(
                    "Letters and numbers used for encoding cannot be set to be encoded.");
        }

        /// <summary>
        /// Encode a unicode string in a UTF-8 encoding to a string of hexadecimals.
        /// </summary>
        /// <param name="unicodeString">Unicode string to be encoded.</param>
        /// <param name="options">Encoding options.</param>
        /// <returns>Encoded string.</returns>
        public static string Encode(string unicodeString, EncodingOptions options)
        {
            var encoded = new StringBuilder();
            // The comparison ignores case and culture. A match encodes every character regardless
            // of mode, list or resolver.
            if (options.AlwaysEncodedStrings.Any(alwaysEncoded => alwaysEncoded.Equals(unicodeString, StringComparison.InvariantCultureIgnoreCase)))
            {
                // The whole string should be encoded.
                for (var i = 0; i < unicodeString.Length; i++)
                {
                    var ch = GetUnicodeCharacter(unicodeString, i);
                    // A surrogate pair is consumed as one unit, so the index skips its low half.
                    if (ch.Length == 2) 
                        i++;
                    encoded.Append(EncodeUnicodeCharacterToUtf8(ch, options));
                }
                return encoded.ToString();
            }

            for (var i = 0; i < unicodeString.Length; i++)
            {
                var ch = GetUnicodeCharacter(unicodeString, i);
                if (ch.Length == 2) 
                    i++;
                var encodeCharacter = false;

                if (options.Mode == EncodingOptions.EncodeMode.EncodeAllButSpecifiedCharacters)
                {
                    if (!options.Characters.Contains(ch))
                        encodeCharacter = true;
                }
                else if (options.Mode == EncodingOptions.EncodeMode.EncodeSpecifiedCharacters)
                {
                    if (options.Characters.Contains(ch))
                        encodeCharacter = true;
                }
                // The resolver can only add characters to be encoded, never remove them. It
                // receives the index of the low surrogate when a pair was just read.
                if (!encodeCharacter && options.CustomEncodeResolver != null)
                    encodeCharacter = options.CustomEncodeResolver(unicodeString, i);

                var encodedStr = ch;
                if (encodeCharacter)
                    encodedStr = EncodeUnicodeCharacterToUtf8(ch, options);
                encoded.Append(encodedStr);
            }
            return encoded.ToString();
        }

        /// <summary>
        /// Encode a high surrogate unicode character with the corresponding 
        /// low surrogate.
        /// </summary>
        /// <param name="unicodeString">A character string containing unicode characters.</param>
        /// <param name="charIndex">Index of the character to encode.</param>
        /// <returns>The character and if a high surrogate character is found, 
        /// also the low surrogate character to be matched with. Otherwise 
        /// just the character.</returns>
        private static string GetUnicodeCharacter(string unicodeString, int charIndex)
        {
            string ch = null;
            if (char.IsHighSurrogate(unicodeString[charIndex]))
            {
                // A lone high surrogate, or one at the end of the string, throws instead of being
                // split.
                if (charIndex + 1 >= unicodeString.Length || !char.IsLowSurrogate(unicodeString[charIndex + 1]))
                {
                    throw new ArgumentException("No low surrogate found after high surrogate.");
                }
                ch = new string(new[] {unicodeString[charIndex], unicodeString[charIndex + 1]});
            }
            else
            {
                ch = new string(new[] {unicodeString[charIndex]});
            }
            return ch;
        }

        /// <summary>
        /// Decode a string of hexadecimals to a UTF-8 unicode string. 
        /// The hexadecimals within the string must be tagged in accordance to the 
        /// options, so they can be determined from the unicode string.
        /// If there aren't any tagged hexadecimals, then the unicode string is returned as is.
        /// </summary>
        /// <param name="unicodeString">Encoded unicode string.</param>
        /// <param name="options">Options for decoding.</param>
        /// <returns>The original unicode string.</returns>
        public static string Decode(string unicodeString, EncodingOptions options)
        {
            var decoded = new StringBuilder();
            var regexPattern = options.RegexPatternForRetrievingHex;
            // Unmatched text between and after tokens is copied unchanged. Input with no token
            // comes back as the same text.
            var match = Regex.Matches(unicodeString, regexPattern);
            if (match.Count > 0)
            {
                int i = 0;
                for (var m = 0; m < match.Count; m++)
                {
                    var matchCapture = match[m];
                    for (; i < matchCapture.Index; i++)
                    {
                        decoded.Append(unicodeString[i]);
                    }
                    decoded.Append(DecodeUtf8HexToUnicodeCharacter(matchCapture.Value, options));
                    // The cursor jumps past the whole token so the next gap starts right after it.
                    i += matchCapture.Length;
                }
                for (; i < unicodeString.Length; i++)
                {
                    decoded.Append(unicodeString[i]);
                }
            }
            else
            {
                decoded = new StringBuilder(unicodeString);
            }
            return decoded.ToString();
        }

        /// <summary>
        /// Encode a unicode character to a string of hexadecimals in UTF-8.
        /// </summary>
        /// <param name="unicodeCharacter">A unicode character string, which is either just one or two characters long (if surrogates).</param>
        /// <param name="options">Encoding options.</param>
        /// <returns>The hexadecimals in string encoded to UTF-8 with the placeholders filled.</returns>
        private static string EncodeUnicodeCharacterToUtf8(string unicodeCharacter, EncodingOptions options)
        {
            // The character goes through UTF-16 bytes and is then converted to its UTF-8 bytes.
            // For example, "é" gives C3 A9 and is written as the format filled with "C3A9".
            var unicode = Encoding.Unicode.GetBytes(unicodeCharacter);
            var utf8 = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, unicode);

            string hex = null;
            foreach (var utf8Byte in utf8)
            {
                // Each byte is written as two upper-case digits, matching the [A-Z0-9] class the
                // decoder expects.
                hex += string.Format("{0:X2}", utf8Byte);
            }
            return string.Format(options.Format, hex);
        }

        /// <summary>
        /// Decode a UTF-8 placeholder hexadecimal encoding to a unicode string.
        /// </summary>
        /// <param name="utf8HexToken">A hexadecimal from the encoded placeholder.</param>
        /// <param name="options">Encoding options.</param>
        /// <returns>A unicode string.</returns>
        private static string DecodeUtf8HexToUnicodeCharacter(string utf8HexToken, EncodingOptions options)
        {
            var codePoint = 0;
            var convertedToCodePoint = TryGetCodePoint(utf8HexToken, options, out codePoint);

            // When the token cannot be parsed it is returned unchanged, so decoding never throws
            // for a bad hex token.
            if (!convertedToCodePoint) 
                return utf8HexToken;

            // The hex value is turned back into its bytes in big-endian order, with leading zero
            // bytes dropped. For example, 0xC3A9 becomes the bytes C3 A9.
            var utf8Bytes = BitConverter.GetBytes(codePoint);
            if (BitConverter.IsLittleEndian)
                utf8Bytes = utf8Bytes.Reverse().ToArray();
            var utf8BytesWithoutLeadingZeroes = utf8Bytes.SkipWhile(ch => ch == 0).ToArray();
            var unicode = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, utf8BytesWithoutLeadingZeroes);
            return Encoding.Unicode.GetString(unicode);
        }

        private static bool TryGetCodePoint(string token, EncodingOptions options, out int codePoint)
        {
            var pattern = options.RegexPatternForRetrievingHex;
            var match = Regex.Match(token, pattern);
            // Only a match with exactly one hex capture group is parsed.
            if (match.Captures.Count == 1 &&
                match.Groups.Count == 2)
            {
                try
                {
                    // Eight hex digits above 7FFFFFFF overflow Int32 and are caught here, giving
                    // false.
                    codePoint = Convert.ToInt32(match.Groups[1].Value, 16);
                    return true;
                }
                catch (Exception)
                {
                    codePoint = 0;
                    return false;
                }
            }
            else
            {
                codePoint = 0;
                return false;
            }
        }
    }
}
