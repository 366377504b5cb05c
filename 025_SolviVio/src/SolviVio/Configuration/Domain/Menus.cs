using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;

namespace SolviVio.Configuration.Domain
{
    /// <summary>
    /// Class to apply menu actions to the domain menu.
    /// </summary>
    public class DomainMenuCommandLocation
        : AbstractMenuCommandLocation
    {
        /// <summary>
        /// The container to show the menu in (domain).
        /// </summary>
        public override CommandContainer Container => CommandContainer.DomainContextMenu;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="priority">Priority in ordering. Lower values are sorted first.</param>
        [JsonConstructor]
        public DomainMenuCommandLocation(int priority = 0, string icon = null, bool separatorBefore = false, bool noSeparatorAfter = false)
            : base(priority, icon, separatorBefore, noSeparatorAfter)
        { }
    }

    /// <summary>
    /// Class to apply menu actions to the configuration menu within a domain.
    /// </summary>
    public class ConfigurationMenuCommandLocation
        : AbstractMenuCommandLocation
    {
        /// <summary>
        /// The container to show the menu in (configuration page).
        /// </summary>
        public override CommandContainer Container => CommandContainer.ConfigurationContextMenu;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="priority">Priority in ordering. Lower values are sorted first.</param>
        [JsonConstructor]
        public ConfigurationMenuCommandLocation(int priority = 0, string icon = null, bool separatorBefore = false, bool noSeparatorAfter = false)
            : base(priority, icon, separatorBefore, noSeparatorAfter)
        { }

    }
}
