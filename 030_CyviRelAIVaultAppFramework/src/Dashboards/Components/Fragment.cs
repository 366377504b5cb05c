/*
 * Joins the HTML of each entry in Components in order, with no enclosing tag; entries are not
 * null-checked.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.AIVaultAppFramework.Dashboards.Components
{
    public class Fragment : Component
    {
        public List<Component> Components { get; set; } = new List<Component>();

        public override string GetHtml()
        {
            return string.Join("", Components.Select(c => c.GetHtml()));
        }
    }
}
