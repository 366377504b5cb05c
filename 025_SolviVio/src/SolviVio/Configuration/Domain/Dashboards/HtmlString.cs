using System;

namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// Provides an HTML expression that does not need to be encoded.
    /// </summary>
    /// <remarks><para>
    /// Passing <see cref="FormattableString"/> objects to this class's constructor will escape the parts of the string
    /// that might contain HTML, but then the content is treated as valid HTML.
    /// It is not recommended to pass objects to the constructor, as the calling code would need to handle escaping.
    /// </para><para>
    /// Passing <see cref="String"/> objects to this class's constructor does not modify them.
    /// This option should only be used if it can be guaranteed the string does not contain unsafe HTML.
    /// </para><para>
    /// See https://docs.microsoft.com/en-us/dotnet/csharp/tutorials/composite-format-string for C# composite format guidance.
    /// </para>
    /// </remarks>
    public class HtmlString
    {
        /// <summary>
        /// Backing field for the HTML string.
        /// </summary>
		private string html;

        /// <summary>
        /// Constructor, escapes any non-safe parts of the HTML string.
        /// </summary>
        /// <param name="fs"></param>
        public HtmlString(System.FormattableString fs)
        {
            // Produce the HTML, applying the custom formatter to ensure correct escaping.
            this.html = fs?.ToString(formatProvider) ?? "";
        }

        /// <summary>
        /// Constructor, directly sets the input string.
        /// </summary>
        /// <param name="s"></param>
        public HtmlString(string s)
        {
            // Null becomes an empty string, so ToString never returns null.
            this.html = s ?? "";
        }

        /// <inheritdoc />
        public override string ToString() => this.html;

        /// <summary>
        /// The format provider used internally.
        /// </summary>
		private static readonly DashboardFormatProvider formatProvider = new DashboardFormatProvider();
	}
}
