/*
 * Base for dashboard components rendered as a single HTML tag. Class names, attributes and styles
 * are collected through chainable With* calls that return the same instance, and GetHtml(children)
 * turns them and the children's HTML into markup. Subclasses override the virtual getters to put
 * default styles or attributes ahead of those added by callers, and override GetHtml() to choose
 * their children.
 */
using System.Collections.Generic;
using System.Linq;
using CyviRel.AIVaultAppFramework.Dashboards.Components;

namespace CyviRel.AIVaultAppFramework.Dashboards.Components
{
    public abstract class Element : Component
    {
        /// <summary>
        /// A set, so a class name added more than once is emitted once.
        /// </summary>
        private HashSet<string> ClassNames { get; set; } = new HashSet<string>();
        private AttributeDictionary Attributes { get; set; } = new AttributeDictionary();
        private StyleDictionary Styles { get; set; } = new StyleDictionary();
        public string TagName { get; set; } = "div";

        protected Element()
        { }

        public Element WithClassName(string className)
        {
            // Null, empty or whitespace-only names are ignored, so no empty class is emitted.
            if (!string.IsNullOrWhiteSpace(className))
            {
                ClassNames.Add(className);
            }

            return this;
        }

        public Element WithAttribute(string name, string value)
        {
            Attributes.WithAttribute(name, value);
            return this;
        }

        public Element WithAttributes(AttributeDictionary attributes)
        {
            Attributes.WithAttributes(attributes);
            return this;
        }

        public Element WithStyle(string name, string value)
        {
            Styles.WithStyle(name, value);
            return this;
        }

        public Element WithStyles(StyleDictionary styles)
        {
            Styles.WithStyles(styles);
            return this;
        }

        public virtual IEnumerable<string> GetClassNames()
        {
            return ClassNames;
        }

        public virtual AttributeDictionary GetAttributes()
        {
            return Attributes;
        }

        public virtual StyleDictionary GetStyles()
        {
            return Styles;
        }

        public string GetHtml(Component child)
        {
            return GetHtml(new List<Component>{ child });
        }

        public string GetHtml(List<Component> children)
        {
            // Built fresh on each call: class and style are set first, then the element's own
            // attributes are merged in after them.
            var attributes = new AttributeDictionary();

            var classNames = GetClassNames();
            if (classNames.Count() > 0)
            {
                attributes["class"] = string.Join(" ", classNames);
            }

            var styles = GetStyles();
            if (styles.Count > 0)
            {
                attributes["style"] = styles.ToString();
            }

            attributes.WithAttributes(GetAttributes());

            var tagName = TagName.ToLowerInvariant();

            // A null or empty list and any null child all render as nothing, so a call with no
            // children yields a tag with no content.
            var childrenHtml = children != null && children.Count > 0 ? string.Join("", children.Select(child => child?.GetHtml() ?? string.Empty)) : string.Empty;
            return $"<{tagName} {attributes}>{childrenHtml}</{tagName}>";
        }
    }
}
