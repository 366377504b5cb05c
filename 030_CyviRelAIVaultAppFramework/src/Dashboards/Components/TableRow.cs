/*
 * Renders a tr of its Cells, applying text color and Body2 typography ahead of any styles added to
 * the row.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.AIVaultAppFramework.Dashboards.Components
{
    public class TableRow : Element
    {
        public List<TableCell> Cells { get; set; } = new List<TableCell>();

        public TableRow()
        {
            TagName = "tr";
        }

        public override StyleDictionary GetStyles()
        {
            return new StyleDictionary()
                .WithStyle("color", Colors.NightSky100)
                .WithStyles(Typography.Body2)
                .WithStyles(base.GetStyles());
        }

        public override string GetHtml()
        {
            // Cells is copied into a List<Component> so that it fits the children overload.
            return GetHtml(Cells.ToList<Component>());
        }
    }
}
