using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration.Placeholders;
using SolviVio.Resources;

namespace SolviVio.Placeholders.Issues
{
    /// <summary>
    /// An issue representing when the parser encountered a command used in a format its <see cref="PlaceholderLevel"/> doesn't support.
    /// </summary>
    public class InvalidCommandTypeIssue
        : PlaceholderTemplateIssue
    {
        /// <summary>
        /// Creates a new instance of <see cref="InvalidCommandTypeIssue"/>.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="supportedTypes"></param>
        public InvalidCommandTypeIssue(PlaceholderLevel level, PlaceholderLevelType[] supportedTypes) :
            base(level, "", PlaceholderIssueType.Warning)
        {
            // Each description is a format string that receives the command name as {0} in the
            // loop below.
            var supportedTypesDescriptions = new List<string>();

            if (supportedTypes.Contains(PlaceholderLevelType.Simple))
                supportedTypesDescriptions.Add(TextResources.PlaceholderFormatDescriptionSimple);
            if (supportedTypes.Contains(PlaceholderLevelType.ComplexDigit))
                supportedTypesDescriptions.Add(TextResources.PlaceholderFormatDescriptionComplexDigit);
            if (supportedTypes.Contains(PlaceholderLevelType.ComplexString))
                supportedTypesDescriptions.Add(TextResources.PlaceholderFormatDescriptionComplexDigit);

            // Descriptions are formatted in place, so the list keeps one entry per supported
            // format type.
            for (int i = 0; i < supportedTypesDescriptions.Count; i++)
            {
                supportedTypesDescriptions[i] = 
                    string.Format(supportedTypesDescriptions[i], level.Command);
            }

            // The message is set after the base constructor, because it depends on the level and
            // the supported types passed in. The base receives an empty text.
            this.Message = string.Format(TextResources.PlaceholderIssueInvalidCommandType, level.Command, level.Text, string.Join("\n", supportedTypesDescriptions.ToArray()));
        }
    }
}
