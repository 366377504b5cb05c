/*
 * Renders Content as HTML-encoded text with no tag, so a<b becomes a&lt;b; a null Content renders
 * as an empty string.
 */
using System.Web;

using CyviRel.AIVaultAppFramework.Dashboards.Components;

namespace CyviRel.AIVaultAppFramework.Dashboards.Components
{
    public class TextNode : Component
    {
        public TextNode(string content)
        {
            Content = content;
        }

        public string Content { get; set; }

        public override string GetHtml()
        {
            return HttpUtility.HtmlEncode(Content ?? "");
        }
    }
}
