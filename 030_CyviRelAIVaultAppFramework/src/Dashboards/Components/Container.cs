/*
 * Holds a list of child components and renders their HTML as the content of the base element.
 */
using System.Collections.Generic;

namespace CyviRel.AIVaultAppFramework.Dashboards.Components
{
    public class Container
        : Element
    {
        public List<Component> Children { get; set; } = new List<Component>();

        public Container()
        {
        }

        /// <summary>
        /// Starts the container with one child; more can be added through Children.
        /// </summary>
        public Container(Component child)
        {
            this.Children.Add(child);
        }

        public override string GetHtml()
        {
            return base.GetHtml(this.Children);
        }
    }
}
