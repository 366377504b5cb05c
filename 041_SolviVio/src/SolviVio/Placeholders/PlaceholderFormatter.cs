using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Formats placeholders.
    /// </summary>
    public class PlaceholderFormatter
    {

        /// <summary>
        /// The default format to use for integer/int numeric placeholder outputs.
        /// </summary>
        private const string DefaultIntegerFormat = "g";

        /// <summary>
        /// The default format to use for integer/int numeric placeholder outputs with number separators enabled.
        /// </summary>
        private const string DefaultIntegerFormatWithSeparator = "n0";

        /// <summary>
        /// The default format to use for floating point numeric placeholder outputs.
        /// </summary>
        private const string DefaultFloatFormat = "g";

        /// <summary>
        /// The default format to use for floating point numeric placeholder outputs with number separators enabled.
        /// </summary>
        private const string DefaultFloatFormatWithSeparator = "n";

        /// <summary>
        /// The default format to use for date placeholder outputs.
        /// </summary>
        private const string DefaultDateFormat = "d";

        /// <summary>
        /// The default format to use for time placeholder outputs.
        /// </summary>
        private const string DefaultTimeFormat = "t";

        /// <summary>
        /// The default format to use for timestamp placeholder outputs.
        /// </summary>
        private const string DefaultTimestampFormat = "g";

        /// <summary>
        /// The default separator to use between enumerated values.
        /// </summary>
        private const string DefaultValueSeparator = "; ";

        /// <summary>
        /// Force input values to use a different culture. If not set, then use the current UI culture.
        /// </summary>
        public System.Globalization.CultureInfo Culture
        {
            get;
            set;
        }

        /// <summary>
        /// Use a separator other than the default when concatenating enumerated values.
        /// </summary>
        public string ValueSeparator
        {
            get;
            set;
        }
        /// <summary>
        /// Use this as format for integers instead of the format defined in the language pack.
        /// </summary>
        public string IntegerFormat
        {
            get;
            set;
        }
        /// <summary>
        /// Use this as format for decimal number instead of the format defined in the language pack.
        /// </summary>
        public string FloatFormat
        {
            get;
            set;
        }
        /// <summary>
        /// Use this as format for dates instead of the format defined in the language pack.
        /// </summary>
        public string DateFormat
        {
            get;
            set;
        }
        /// <summary>
        /// Use this as format for times instead of the format defined in the language pack.
        /// </summary>
        public string TimeFormat
        {
            get;
            set;
        }
        /// <summary>
        /// Use this as format for timestamps instead of the format defined in the language pack.
        /// </summary>
        public string TimestampFormat
        {
            get;
            set;
        }

        /// <summary>
        /// Use the <see cref="TypedValue.GetValueAsLocalizedTextEx(bool)"/> method to group
        /// numeric values to their corresponding digits instead of using the language pack format.
        /// </summary>
        public bool GroupNumericDigitsLegacy
        {
            get;
            set;
        } = false;

        /// <summary>
        /// Formats a placeholder.
        /// </summary>
        /// <param name="context">Placeholders context.</param>
        /// <param name="customFormat">Format to use.</param>
        /// <returns>Formatted context.</returns>
        public virtual string Format(IExpansionContext context, string customFormat = null)
        {
            // A null context expands to empty text instead of throwing, so callers can format a
            // missing value without a null check.
            if (context == null)
            {
                return "";
            }

            // Case order matters where context classes derive from one another; a more specific
            // context must be tested before a base such as TypedValueContext, or it would fall
            // into the generic branch.
            switch (context)
            {
                case ObjectContext oc:
                    return this.FormatObjects(oc);
                case ValueListItemContext vlc:
                    return this.FormatValueListItems(vlc);
                case FloatContext fc:
                    return this.FormatFloats(fc, customFormat);
                case IntegerContext ic:
                    return this.FormatIntegers(ic, customFormat);
                case TimestampContext tc:
                    return this.FormatTimestamps(tc, customFormat);
                case DateContext dc:
                    return this.FormatDates(dc, customFormat);
                case TimeContext tc:
                    return this.FormatTimes(tc, customFormat);
                case TypedValueContext tvc:
                    return this.FormatTypedValues(tvc);
                case PropertyValueContext pvc:
                    return this.FormatPropertyValues(pvc);
                case FileContext fc:
                    return this.FormatFileValues(fc);
                default:
                    // Contexts with no dedicated formatter fall back to their own text.
                    return context.Text;
            }
        }

        /// <summary>
        /// Determines whether the value should be formatted using the legacy formatting.
        /// </summary>
        /// <param name="formatSetting">The format setting.</param>
        /// <param name="customFormat">The custom format.</param>
        /// <returns>
        ///   <c>true</c> if the specified format setting is legacy; otherwise, <c>false</c>.
        /// </returns>
        protected virtual bool UseLegacyFormatting(string formatSetting, string customFormat)
        {
            // Legacy formatting applies only when no culture, no configured format and no custom
            // format are set; setting any one of them switches to .NET format strings.
            return
                this.Culture == null
                && string.IsNullOrWhiteSpace(formatSetting)
                && string.IsNullOrWhiteSpace(customFormat);
        }

        /// <summary>
        /// Returns the culture to use in formatting.
        /// </summary>
        /// <returns>Culture.</returns>
        protected virtual System.Globalization.CultureInfo GetCulture()
        {
            // The fallback is the thread's current culture, not the UI culture that the property
            // summary mentions.
            return this.Culture ?? System.Threading.Thread.CurrentThread.CurrentCulture;
        }

        /// <summary>
        /// Returns the separator to use in formatting.
        /// </summary>
        /// <returns>Separator.</returns>
        protected virtual string GetSeparator()
        {
            // A whitespace-only ValueSeparator counts as unset, so the default "; " is used.
            return this.FirstNonEmptyString(
                this.ValueSeparator,
                PlaceholderFormatter.DefaultValueSeparator
            );
        }

        /// <summary>
        /// Returns the first string in parameters which is not null, empty or whitespace.
        /// </summary>
        /// <param name="formats">Format strings.</param>
        /// <returns></returns>
        protected virtual string FirstNonEmptyString(params string[] formats)
        {
            // Throws InvalidOperationException when every argument is null or whitespace; callers
            // pass a non-empty default as the last argument to prevent that.
            return formats.First(f => !string.IsNullOrWhiteSpace(f));
        }

        /// <summary>
        /// Concatenates all the specified values.
        /// </summary>
        /// <param name="values">Values to concatenate.</param>
        /// <returns>String of values.</returns>
        protected virtual string Concatenate(IEnumerable<string> values)
        {
            // An empty sequence gives an empty string, and a single value gives that value with no
            // separator.
            return string.Join(this.GetSeparator(), values);
        }

        /// <summary>
        /// Formats placeholders of type <see cref="ObjectContext"/>.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <returns>Values as string.</returns>
        protected virtual string FormatObjects(ObjectContext context)
        {
            return this.Concatenate(
                context.Select(o => o.Title)
            );
        }

        /// <summary>
        /// Formats placeholders of type <see cref="ValueListItemContext"/>.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <returns>Value as string.</returns>
        protected virtual string FormatValueListItems(ValueListItemContext context)
        {
            // Value list items have no formatting of their own and use the display value of each
            // typed value.
            return this.FormatTypedValues(context);
        }

        /// <summary>
        /// Formats placeholders of type <see cref="TypedValueContext"/>.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <returns>Value as string.</returns>
        protected virtual string FormatTypedValues(TypedValueContext context)
        {
            return this.Concatenate(
                context.Select(tv => tv.DisplayValue)
            );
        }

        /// <summary>
        /// Formats placeholders of type <see cref="PropertyValueContext"/>.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <returns>Value as string.</returns>
        protected virtual string FormatPropertyValues(PropertyValueContext context)
        {
            return this.Concatenate(
                context.Select(pv => pv.GetValueAsLocalizedText())
            );
        }

        /// <summary>
        /// Formats placeholders of type <see cref="FileContext"/>.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <returns>Value as string.</returns>
        protected virtual string FormatFileValues(FileContext context)
        {
            return this.Concatenate(
                context.Select(f => f.DisplayName)
            );
        }

        /// <summary>
        /// Formats placeholders of type <see cref="IntegerContext"/>.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="customFormat">Custom format.</param>
        /// <returns>Value as string.</returns>
        protected virtual string FormatIntegers(IntegerContext context, string customFormat = null)
        {
            // Precedence is custom format, then IntegerFormat, then a default chosen by the
            // grouping flag.
            var format = this.IntegerFormat;

            if (this.UseLegacyFormatting(format, customFormat))
            {
                // The legacy path passes the grouping flag to the vault API, so grouping follows
                // the server's localization rather than any culture.
                return this.Concatenate(
                    context.Select(tv => tv.GetValueAsLocalizedTextEx(this.GroupNumericDigitsLegacy))
                );
            }
            else
            {
                // With grouping on, "n0" formats 1234567 as "1,234,567" in en-US; without it, "g"
                // gives "1234567".
                var defaultFormat = this.GroupNumericDigitsLegacy
                    ? DefaultIntegerFormatWithSeparator
                    : DefaultIntegerFormat;

                format = this.FirstNonEmptyString(
                    customFormat,
                    format,
                    defaultFormat
                );

                return this.Concatenate(
                    context.SafeCast<int>().Select(i => i.ToString(format, this.GetCulture()))
                );
            }
        }

        /// <summary>
        /// Formats placeholders of type <see cref="FloatContext"/>.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="customFormat">Custom format.</param>
        /// <returns>Value as string.</returns>
        protected virtual string FormatFloats(FloatContext context, string customFormat = null)
        {
            var format = this.FloatFormat;

            if (this.UseLegacyFormatting(format, customFormat))
            {
                return this.Concatenate(
                    context.Select(tv => tv.GetValueAsLocalizedTextEx(this.GroupNumericDigitsLegacy))
                );
            }
            else
            {
                // With grouping on, "n" formats 1234.5 as "1,234.50" in en-US, using the culture's
                // default two decimals; "g" gives "1234.5".
                var defaultFormat = this.GroupNumericDigitsLegacy
                    ? DefaultFloatFormatWithSeparator
                    : DefaultFloatFormat;

                format = this.FirstNonEmptyString(
                    customFormat,
                    format,
                    defaultFormat
                );

                return this.Concatenate(
                    context.SafeCast<double>().Select(f => f.ToString(format, this.GetCulture()))
                );
            }
        }

        /// <summary>
        /// Formats placeholders of type <see cref="DateContext"/>.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="customFormat">Custom format.</param>
        /// <returns>Value as string.</returns>
        protected virtual string FormatDates(DateContext context, string customFormat = null)
        {
            var format = this.DateFormat;

            if (this.UseLegacyFormatting(format, customFormat))
            {
                // Legacy date output is the typed value's display value, which ignores
                // GroupNumericDigitsLegacy.
                return this.FormatTypedValues(context);
            }
            else
            {
                // An invalid custom format string makes DateTime.ToString throw FormatException
                // here.
                format = this.FirstNonEmptyString(
                    customFormat,
                    format,
                    DefaultDateFormat
                );

                return this.Concatenate(
                    context.ToDateTimes().Select(dt => dt.ToString(format, this.GetCulture()))
                );
            }
        }

        /// <summary>
        /// Formats placeholders of type <see cref="TimeContext"/>.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="customFormat">Custom format.</param>
        /// <returns>Value as string.</returns>
        protected virtual string FormatTimes(TimeContext context, string customFormat = null)
        {
            var format = this.TimeFormat;

            if (this.UseLegacyFormatting(format, customFormat))
            {
                return this.FormatTypedValues(context);
            }
            else
            {
                format = this.FirstNonEmptyString(
                    customFormat,
                    format,
                    DefaultTimeFormat
                );

                // Times become DateTime values, so the "t" default shows hours and minutes only,
                // for example "3:05 PM" in en-US.
                return this.Concatenate(
                    context.ToDateTimes().Select(dt => dt.ToString(format, this.GetCulture()))
                );
            }
        }

        /// <summary>
        /// Formats placeholders of type <see cref="TimestampContext"/>.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="customFormat">Custom format.</param>
        /// <returns>Value as string.</returns>
        protected virtual string FormatTimestamps(TimestampContext context, string customFormat = null)
        {
            var format = this.TimestampFormat;

            if (this.UseLegacyFormatting(format, customFormat))
            {
                return this.FormatTypedValues(context);
            }
            else
            {
                format = this.FirstNonEmptyString(
                    customFormat,
                    format,
                    DefaultTimestampFormat
                );

                // The "g" default gives a short date and short time, for example "1/2/2020 3:05
                // PM" in en-US.
                return this.Concatenate(
                    context.ToDateTimes().Select(dt => dt.ToString(format, this.GetCulture()))
                );
            }
        }

    }
}
