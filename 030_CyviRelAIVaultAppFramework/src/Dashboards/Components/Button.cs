/*
 * Renders a clickable anchor that shows a text label with a 16px icon drawn as a background image
 * at its right edge. A data attribute carries the command identifier. Attributes and styles are
 * built in fresh dictionaries and then merged with those of the base element. The label is the
 * only text child passed to base rendering.
 */
using CyviRel.AIVaultAppFramework.Dashboards.Icons;

namespace CyviRel.AIVaultAppFramework.Dashboards.Components
{
    public class Button : Element
    {
        public string Label { get; set; }

        public string IconFileName { get; set; }

        public string CommandId { get; set; }

        public Button()
        {
            this.TagName = "a";
        }


        public override AttributeDictionary GetAttributes()
            => new AttributeDictionary()
                .WithAttribute("title", this.Label)
                .WithAttribute("data-command", this.CommandId)
                .WithAttributes(base.GetAttributes());


        /// <summary>
        /// The 24px right padding keeps the label clear of the 16px icon anchored at right center.
        /// </summary>
        public override StyleDictionary GetStyles()
            => new StyleDictionary()
                .WithStyle("color", Colors.BlueMoment100Links)
                .WithStyle("background-position", "right center")
                .WithStyle("padding-right", "24px")
                .WithStyle("display", "inline-block")
                .WithStyle("background-size", "16px 16px")
                .WithStyle("background-image", $"url({IconHelper.GetIconAsDataUri(this.IconFileName)})")
                .WithStyle("background-repeat", "no-repeat")
                .WithStyles(base.GetStyles());


        public override string GetHtml()
            => base.GetHtml(new TextNode(this.Label));
    }
}
