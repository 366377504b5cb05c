/*
 * Builds inline CSS text from a property-to-value map, with chainable setters that change and
 * return the same instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace CyviRel.AIVaultAppFramework.Dashboards
{
    public class StyleDictionary : Dictionary<string, string>
    {
        public StyleDictionary WithStyle(string name, string value)
        {
            // Blank names or values are ignored, so optional styles can be passed without checks.
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(value))
            {
                this[name] = value;
            }
            return this;
        }

        public StyleDictionary WithStyles(StyleDictionary styles)
        {
            if (styles == null || styles.Count == 0)
            {
                return this;
            }

            foreach (var kvp in styles)
            {
                this[kvp.Key] = kvp.Value;
            }

            return this;
        }

        public override string ToString()
        {
            // For example, color #FFF and padding-left 8px give "color: #FFF; padding-left: 8px"
            // with no trailing semicolon; an empty map gives an empty string.
            return this.Count > 0
                ? string.Join(
                    "; ",
                    this.Select(kvp => $"{kvp.Key}: {HttpUtility.HtmlAttributeEncode(kvp.Value)}")
                )
                : string.Empty;
        }
    }
}
