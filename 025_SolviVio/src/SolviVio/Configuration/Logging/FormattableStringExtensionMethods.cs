/*
 * Combines sequences of FormattableString into one result. One helper renders each piece with a
 * given format provider and concatenates the text. The other joins the pieces into a single
 * FormattableString and renumbers their placeholders so that each piece still points at its own
 * arguments.
 */
namespace SolviVio.Configuration.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;

    public static class FormattableStringExtensionMethods
    {
        public static string ToString(this IEnumerable<FormattableString> formattableStrings, IFormatProvider formatProvider)
        {
            // A null sequence yields an empty string.
            if (formattableStrings == null) return string.Empty;
            var builder = new StringBuilder();
            foreach (var formattableString in formattableStrings)
            {
                builder.Append(formattableString.ToString(formatProvider));
            }
            return builder.ToString();
        }

        public static FormattableString Merge(this IEnumerable<FormattableString> formattableStrings)
        {
            if (formattableStrings == null) return FormattableStringFactory.Create("");
            var builder = new StringBuilder();
            var arguments = new List<object>();
            foreach (var formattableString in formattableStrings.Where(s => s != null))
            {
                var format = formattableString.Format;
                // Indexes are renumbered from the highest down. For example, with one argument
                // already collected and a piece "{0} {1}", {1} becomes {2} and then {0} becomes
                // {1}; going upward would turn both into {2}.
                for (int i = formattableString.ArgumentCount - 1; i >= 0; i--)
                {
                    // All three placeholder forms are shifted: plain, with a format specifier and
                    // with an alignment, for example {0}, {0:N2} and {0,5}.
                    format = format.Replace("{" + i + "}", "{" + (arguments.Count + i) + "}")
                                   .Replace("{" + i + ":", "{" + (arguments.Count + i) + ":")
                                   .Replace("{" + i + ",", "{" + (arguments.Count + i) + ",");
                }
                builder.Append(format);
                // Arguments are added after the format is rewritten, so arguments.Count gives the
                // offset for the next piece.
                arguments.AddRange(formattableString.GetArguments());
            }
            return FormattableStringFactory.Create(builder.ToString(), arguments.ToArray());
        }
    }
}
