/*
 * Renders an empty span with class ui-icon whose background image is the data URI that IconHelper
 * returns for IconFileName.
 */
using CyviRel.AIVaultAppFramework.Dashboards.Icons;

namespace CyviRel.AIVaultAppFramework.Dashboards.Components
{
    public class Icon : Element
    {
        public string IconFileName { get; set; }

        public Icon()
        {
            TagName = "span";
            WithClassName("ui-icon");
        }

        public override StyleDictionary GetStyles()
        {
            return new StyleDictionary()
                .WithStyle("vertical-align", "middle")
                .WithStyle("background-repeat", "no-repeat")
                .WithStyle("background-image", $"url({IconHelper.GetIconAsDataUri(IconFileName)})")
                .WithStyles(base.GetStyles());
        }

        public override string GetHtml()
        {
            // The cast picks the single-child overload, since a bare null would match both
            // overloads; the null child then renders no content.
            return base.GetHtml((Component)null);
        }
    }
}
