/*
 * Renders a td holding Content, with padding chosen by IsLastCell and a top border that separates
 * it from the row above.
 */
namespace CyviRel.AIVaultAppFramework.Dashboards.Components
{
    public class TableCell : Element
    {
        public int? Colspan { get; set; }
        public Component Content{ get; set; }
        public string TextAlign { get; set; }
        public bool IsLastCell { get; set; }

        public TableCell()
        {
            TagName = "td";
        }

        /// <summary>
        /// When Colspan is null, null is passed to WithAttribute as the colspan value.
        /// </summary>
        public override AttributeDictionary GetAttributes()
        {
            return new AttributeDictionary()
                .WithAttribute("colspan", Colspan != null ? Colspan.Value.ToString() : null)
                .WithAttributes(base.GetAttributes());
        }

        public override StyleDictionary GetStyles()
        {
            return new StyleDictionary()
                .WithStyle("padding", IsLastCell ? "12px 20px" : "12px 0 12px 20px")
                .WithStyle("border-top", $"1px solid {Colors.NightSky20}")
                .WithStyle("text-align", TextAlign)
                .WithStyles(base.GetStyles());
        }

        /// <summary>
        /// A null Content renders an empty cell.
        /// </summary>
        public override string GetHtml()
        {
            return GetHtml(Content);
        }
    }
}
