using SolviVio.Configuration.Interfaces.Domain;
using System;
using System.Runtime.Remoting.Messaging;
using System.Web;

namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// <see cref="IFormatProvider"/> that outputs strings for String.Format, but will escape HTML upless there is a preceding !
    /// </summary>
    public class DashboardFormatProvider
        : IFormatProvider
    {
        /// <summary>
        /// Returns a formatter.
        /// </summary>
        /// <param name="formatType"></param>
        /// <returns></returns>
        public object GetFormat(Type formatType)
        {
            if (formatType == typeof(ICustomFormatter))
            {
                return this.formatter;
            }
            return null;
        }

        /// <summary>
        /// The actual formatter.
        /// </summary>
        class DashboardFormatter
            : ICustomFormatter
        {
            /// <summary>
            /// <see cref="ICustomFormatter.Format(string, object, IFormatProvider)"/>
            /// </summary>
            /// <param name="format"></param>
            /// <param name="arg"></param>
            /// <param name="formatProvider"></param>
            /// <returns></returns>
            public string Format(string format, object arg, IFormatProvider formatProvider)
            {
                // Try Html first
                {
                    // HtmlString values are trusted as markup and inserted without encoding.
                    if (arg is HtmlString htmlStr)
                    {
                        return htmlStr.ToString();
                    }
                }

                if (arg is IDashboardContent dashboardContent)
                {
                    // Dashboard content is rendered to indented XML and also inserted unencoded.
                    return dashboardContent.ToXmlString(true);
                }

                // Check escape code.
                bool encode = true;
                // A format starting with "!" turns off encoding, e.g. "{0:!}" inserts the raw
                // string and "{0:!N2}" formats with "N2" then inserts it raw.
                if (format != null && format.StartsWith("!"))
                {
                    encode = false;
                    format = format.Substring(1);
                }

                // A null argument is formatted as an empty string.
                var formattedArg = arg is IFormattable formattable
                    ? formattable.ToString(format, formatProvider)
                    : arg?.ToString() ?? string.Empty;

                if (!encode)
                {
                    return formattedArg;
                }
                else
                {
                    return HttpUtility.HtmlEncode(formattedArg);
                }
            }
        }

        private readonly DashboardFormatter formatter = new DashboardFormatter();
    }
}
