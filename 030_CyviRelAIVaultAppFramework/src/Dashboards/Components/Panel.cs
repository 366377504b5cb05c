/*
 * Renders a div with class panel that holds a heading div built from Title, followed by Contents.
 */
namespace CyviRel.AIVaultAppFramework.Dashboards.Components
{
    public class Panel : Element
    {
        public string Title { get; set; }
        public Component Contents { get; set; }

        public Panel()
        {
            WithClassName("panel");
        }

        /// <summary>
        /// The fixed padding and color come first, and styles added with WithStyle are merged after
        /// them.
        /// </summary>
        public override StyleDictionary GetStyles()
        {
            return new StyleDictionary()
                .WithStyle("padding", "0 16px")
                .WithStyle("color", Colors.NightSky100)
                .WithStyles(base.GetStyles());
        }

        /// <summary>
        /// A null Title still gives an empty heading div. Contents must be non-null, because
        /// Fragment calls GetHtml on it directly.
        /// </summary>
        public override string GetHtml()
        {
            var title = new TextElement { TagName = "div", Content = Title };
            title
                .WithStyle("color", Colors.NightSky100)
                .WithStyle("margin-bottom", "16px")
                .WithStyles(Typography.Headline4);

            var fragment = new Fragment
            {
                Components = {
                    title,
                    Contents
                }
            };

            return GetHtml(fragment);
        }
    }
}
