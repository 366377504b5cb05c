/*
 * Turns an extracted value into a canonical string according to a normalization code. Codes
 * starting with "Date" parse the value into yyyy-MM-dd, the boolean code maps any non-empty value
 * to "Yes", and integer and real codes pass the value through. NormalizeValue dispatches on the
 * code's prefix and falls back to the source text when a step yields an empty string. Any
 * exception raised while normalizing, such as a parse error or an unknown culture name, is logged
 * to the optional context and turns into a null result.
 */
using SolviVio.Configuration.Logging;
using System;
using System.Globalization;
using System.Text.RegularExpressions;


namespace CyviRel.ExternalConnectors.Libs.EntityExtractors.Normalization
{
    public static class NormalizationCode
    {
        public static readonly string Date = "Date";
        public static readonly string DateEnUs = NormalizationCode.Date + "(en-US)";
        public static readonly string DateFi = NormalizationCode.Date + "(fi)";
        public static readonly string BooleanAsTrueIfNotEmpty = "BooleanAsTrueIfNotEmpty";
        public static readonly string Integer = "Integer";
        public static readonly string Real = "Real";
    }

    public class Normalizer
    {
        private bool LogSensitiveInformation { get; }

        public Normalizer() { }

        public string NormalizeValue(string source, string normalizationCode, CultureInfo cultureInfo, ILoggingContext parentLoggingContext = null)
        {
            string retVal = "";

            try
            {
                // The date check runs first. A bare "Date" with no parentheses gives no mask, so
                // the source comes back unchanged.
                if (normalizationCode.StartsWith(NormalizationCode.Date))
                {
                    retVal = this.NormalizeAsDate(source, normalizationCode, cultureInfo, @"Date\((?<value>[^)]*)\)");
                    return string.IsNullOrEmpty(retVal) ? source : retVal;
                }
                else if (normalizationCode.StartsWith(NormalizationCode.BooleanAsTrueIfNotEmpty))
                {
                    if (!string.IsNullOrEmpty(source))
                    {
                        retVal = "Yes";
                    }
                    else
                    {
                        retVal = "";
                    }
                    return retVal;
                }
                else if (normalizationCode.StartsWith(NormalizationCode.Integer) || normalizationCode.StartsWith(NormalizationCode.Real))
                {
                    // No need to normalize as these are already in correct format
                    return source;
                }
                else
                {
                    // An unknown code is only logged. Execution then falls through with retVal
                    // still empty, so the source is returned below.
                    if (LogSensitiveInformation)
                    {
                        var s = "Warning: Unknown normalization method (" + normalizationCode + ") called to normalize " + source + ".";
                        parentLoggingContext?.Warn($"{s}");
                    }
                    else
                    {
                        var s = "Warning: Unknown normalization method (" + normalizationCode + ") called.";
                        parentLoggingContext?.Warn($"{s}");
                    }
                }
            }
            catch (Exception ex)
            {
                if (LogSensitiveInformation)
                {
                    var s = normalizationCode + " code called to for " + source;
                    parentLoggingContext?.Error(ex, $"{s}");
                }
                else
                {
                    var s = normalizationCode + " code called.";
                    parentLoggingContext?.Error(ex, $"{s}");
                }
                // A null normalization code also ends here, because StartsWith throws inside the
                // try.
                return null;
            }

            if (!string.IsNullOrEmpty(retVal))
            {
                return retVal;
            }
            else
            {
                return source;
            }
        }

        /// <summary>
        /// Reads the text inside "Date(...)" and splits it at the first semicolon into a culture
        /// and a ParseExact format. "Date(fi;d.M.yyyy)" gives culture fi with that format,
        /// "Date(;d.M.yyyy)" keeps the caller's culture, and "Date(en-US)" gives a culture with no
        /// format. Parse failures and unknown cultures throw out to NormalizeValue.
        /// </summary>
        private string NormalizeAsDate(string source, string normalizationCode, CultureInfo cultureInfo, string matchPattern)
        {
            var retVal = "";

            string dateMask = null;
            try
            {
                var regex = new Regex(matchPattern, RegexOptions.Singleline, TimeSpan.FromSeconds(2));
                MatchCollection matches = regex.Matches(normalizationCode);
                if (matches.Count != 0)
                {
                    dateMask = matches[0].Groups["value"].Value;
                }
            }
            catch (RegexMatchTimeoutException) { }

            // A regex timeout or a code without parentheses leaves no mask, and the empty result
            // makes the caller return the source.
            if (string.IsNullOrEmpty(dateMask))
            {
                return "";
            }

            var culture = "";
            var formatMask = "";
            var splitIndex = dateMask.IndexOf(';');
            if (splitIndex > 0)
            {
                culture = dateMask.Substring(0, splitIndex);
                formatMask = dateMask.Substring(splitIndex + 1, dateMask.Length - splitIndex - 1);
            }
            else if (splitIndex == 0)
            {
                formatMask = dateMask.Substring(1, dateMask.Length - 1);
            }
            else if (splitIndex == -1 && dateMask.Length > 0)
            {
                culture = dateMask;
            }

            CultureInfo ci;
            if (!string.IsNullOrEmpty(culture) && !culture.Equals("ISODate"))
            {
                ci = new CultureInfo(culture);
            }
            else
            {
                ci = cultureInfo;
            }

            // ISODate skips parsing: it keeps the first ten characters and turns dots and slashes
            // into dashes, so a year-first date followed by a time is cut to a dashed date part.
            // Any format after the semicolon is ignored.
            if (culture.Equals("ISODate"))
            {
                retVal = source.Substring(0, Math.Min(source.Length, 10));
                retVal = Regex.Replace(retVal, @"[\./]", "-", RegexOptions.None, TimeSpan.FromSeconds(2));
            }
            else if (string.IsNullOrEmpty(formatMask))
            {
                if (culture.Equals("en-US"))
                {
                    // A dot makes en-US parsing give up with an empty result, which makes the
                    // caller return the source.
                    if (source.IndexOf(".") >= 0)
                    {
                        return "";
                    }
                    // Once any digit has been seen, every later s, t, n, d, r or h is dropped
                    // whatever its case. This strips ordinal endings such as 21st or 3rd before
                    // DateTime.Parse, while a month name before the first digit stays whole.
                    var srcNumbers = "stndrdth";
                    bool previousCharIsNumber = false;
                    foreach (char c in source)
                    {
                        if (char.IsDigit(c)) { previousCharIsNumber = true; }
                        if (!previousCharIsNumber || srcNumbers.IndexOf(char.ToLower(c)) < 0)
                        {
                            retVal += c.ToString();
                        }
                    }
                }
                else { retVal = source; }
                // Output is written with the invariant culture, so its digits and dashes don't
                // depend on the parsing culture.
                retVal = DateTime.Parse(retVal, ci).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else
            {
                retVal = DateTime.ParseExact(source, formatMask, ci).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            return retVal;
        }
    }
}
