/*
 * Renders a full-width table whose thead holds one row of left-aligned column headers from Headers
 * and whose tbody holds the TableRow items in Rows.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.AIVaultAppFramework.Dashboards.Components
{
    public class Table : Element
    {
        public List<string> Headers { get; set; } = new List<string>();
        public List<TableRow> Rows { get; set; } = new List<TableRow>();

        public Table()
        {
            TagName = "table";
        }

        public override StyleDictionary GetStyles()
        {
            return new StyleDictionary()
                .WithStyle("border-radius", "8px")
                .WithStyle("border", $"1px solid {Colors.NightSky20}")
                .WithStyle("border-spacing", "0")
                .WithStyle("width", "100%")
                .WithStyles(base.GetStyles());
        }

        public override string GetHtml()
        {
            // Header text goes through TextNode, so it is HTML-encoded. Every header gets 20px of
            // left padding, and only the last also gets 20px of right padding. With three headers,
            // indices 0 and 1 get 12px 0 12px 20px and index 2 gets 12px 20px, the same two values
            // TableCell picks by IsLastCell. An empty Headers list leaves the header row with no
            // cells.
            return GetHtml(new List<Component> {
                new Container {
                    TagName = "thead",
                    Children = new List<Component> {
                        new Container
                        {
                            TagName = "tr",
                            Children = Headers.Select(((x, i) => new Container
                            {
                                TagName = "th",
                                Children = new List<Component> { new TextNode(x) }
                            }
                                .WithAttribute("scope", "col")
                                .WithStyle("text-align", "left")
                                .WithStyle("padding", i == Headers.Count-1 ? "12px 20px" : "12px 0 12px 20px"))).ToList<Component>()
                        }
                            .WithStyle("background", Colors.NightSky5)
                            .WithStyle("color", Colors.NightSky100)
                            .WithStyle("font-weight", "400")
                            .WithStyles(Typography.Body2)
                    }
                },
                new Container
                {
                    TagName = "tbody",
                    Children = Rows.ToList<Component>()
                }
            });
        }
    }
}
