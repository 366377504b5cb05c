namespace CyviRel.AIVaultAppFramework.Dashboards.Components
{
    /// <summary>Represents a component of a dashboard.</summary>
    /// <remarks>
    /// Contains primarily the methods to assist in rendering dashboards, but also
    /// defines fundamental interactions on the interface with dashboard widgets.
    /// </remarks>
    public abstract class Component
    {
        /// <summary>Retrieves HTML for the component and child components.</summary>
        /// <returns>The HTML as a string.</returns>
        public abstract string GetHtml();
    }
}
