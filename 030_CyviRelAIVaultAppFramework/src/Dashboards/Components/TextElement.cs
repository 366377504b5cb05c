/*
 * Renders Content as HTML-encoded text inside a p tag unless TagName is changed; a null Content
 * gives an empty element.
 */
namespace CyviRel.AIVaultAppFramework.Dashboards.Components
{
    public class TextElement : Element
    {
        public string Content { get; set; }

        public TextElement()
        {
            TagName = "p";
        }

        public override string GetHtml()
        {
            return GetHtml(new TextNode(Content));
        }
    }
}
