/*
 * Placeholder commands that take whatever their parent level expanded to, format it as text and
 * pass that text through an encoding step. The shared base class does the formatting and wraps the
 * encoded string in a text context. Each subclass only supplies Encode, which either leaves the
 * text as is, HTML-encodes it or URL-encodes it.
 */
using System.Collections.Generic;
using System.Web;

using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using SolviVio.Placeholders.Commands;
using SolviVio.Placeholders.Issues;
using MFilesAPI;

namespace SolviVio.Placeholders.Commands
{
    public abstract class EncodingPlaceholderCommandHandler : PlaceholderCommandHandler, IEncodingPlaceholderCommand
    {
        public override ExpansionContextType ContextType => ExpansionContextType.Text;
        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Any };
        /// <summary>
        /// Only VAF-level placeholders can use these commands.
        /// </summary>
        protected override PlaceholderLevelType[] SupportedTypes => new PlaceholderLevelType[] { PlaceholderLevelType.Vaf };

        public abstract string Encode(string value);

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            var result = new TextContext();

            // Take our parent context and format it as text.
            var formatter = this.Settings?.Formatter ?? new PlaceholderFormatter();
            // Falls back to a default formatter when there are no settings or no configured
            // formatter. The whole parent context becomes one string, so the result holds exactly
            // one text value.
            var formatted = formatter.Format(context);
            var encoded = Encode(formatted);
            result.Add(encoded);

            return new ExpandedLevel(Level, context, result);
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            // These commands take no parameter to resolve, so initialization never reports issues.
            return new List<PlaceholderTemplateIssue>();
        }
    }

    public class EncodeNonePlaceholder : EncodingPlaceholderCommandHandler
    {
       
        public override string Encode(string value) => value;
    }

    public class EncodeHtmlPlaceholder : EncodingPlaceholderCommandHandler
    {

        public override string Encode(string value) => HttpUtility.HtmlEncode(value);
    }

    public class EncodeUrlPlaceholder : EncodingPlaceholderCommandHandler
    {
        /// <summary>
        /// HttpUtility.UrlEncode turns spaces into '+', so "a b&amp;c" becomes "a+b%26c".
        /// </summary>
        public override string Encode(string value) => HttpUtility.UrlEncode(value);
    }
}
