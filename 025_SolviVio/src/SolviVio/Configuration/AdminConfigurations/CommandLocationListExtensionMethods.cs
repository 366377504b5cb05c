/*
 * Builds command location lists fluently. Each method takes a list that may be null, creates one
 * when it is, appends one location of its kind and returns that same list, so calls chain. For
 * example, ((List<ICommandLocation>)null).ButtonBar().DomainMenu(priority: 1) gives a new list
 * holding a button-bar location and then a domain-menu location.
 */
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Interfaces.Domain;
using System.Collections.Generic;

namespace SolviVio.Configuration.AdminConfigurations
{
    public static class CommandLocationListExtensionMethods
    {
        public static List<ICommandLocation> ButtonBar(this List<ICommandLocation> commandList, int priority = 0, CommandButtonStyle style = CommandButtonStyle.Default)
        {
            // Extension methods can be called on a null reference, so a chain may start from null;
            // a non-null list is changed in place, and every holder of it sees the new entry.
            commandList = commandList ?? new List<ICommandLocation>();
            commandList.Add(new ButtonBarCommandLocation(priority, style));
            return commandList;
        }

        public static List<ICommandLocation> DomainMenu(this List<ICommandLocation> commandList, int priority = 0, string icon = null, bool separatorBefore = false, bool noSeparatorAfter = false)
        {
            commandList = commandList ?? new List<ICommandLocation>();
            commandList.Add(new DomainMenuCommandLocation(priority, icon, separatorBefore, noSeparatorAfter));
            return commandList;
        }

        public static List<ICommandLocation> ConfigurationMenu(this List<ICommandLocation> commandList, int priority = 0, string icon = null, bool separatorBefore = false, bool noSeparatorAfter = false)
        {
            commandList = commandList ?? new List<ICommandLocation>();
            commandList.Add(new ConfigurationMenuCommandLocation(priority, icon, separatorBefore, noSeparatorAfter));
            return commandList;
        }
    }
}
