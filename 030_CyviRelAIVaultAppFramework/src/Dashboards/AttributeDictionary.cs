/*
 * Builds HTML attribute text from a name-to-value map. Its fluent methods change and return the
 * same instance, so calls can be chained before ToString renders the result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace CyviRel.AIVaultAppFramework.Dashboards
{
    public class AttributeDictionary : Dictionary<string, string>
    {
        public AttributeDictionary WithAttribute(string name, string value)
        {
            // Null or whitespace names and values are silently dropped, and an existing key is
            // overwritten.
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(value))
            {
                this[name] = value;
            }
            return this;
        }

        public AttributeDictionary WithAttributes(AttributeDictionary attributes)
        {
            if (attributes == null || attributes.Count == 0)
            {
                return this;
            }

            foreach (var kvp in attributes)
            {
                // Entries are copied without the blank check, and incoming keys overwrite existing
                // ones.
                this[kvp.Key] = kvp.Value;
            }

            return this;
        }

        public override string ToString()
        {
            return this.Count > 0
                ? string.Join(
                    " ",
                    this.Select(kvp => $"{kvp.Key}=\"{HttpUtility.HtmlAttributeEncode(kvp.Value)}\"")
                )
                : string.Empty;
        }
    }
}
