/*
 * Turns a template string into a node tree under the given root. A regex finds each %...%
 * placeholder. Text between placeholders becomes static text nodes. Each placeholder is split into
 * levels by ParsePlaceholder, and each level gets a handler from the command providers or an
 * unknown-placeholder handler. Block handlers open and close nested Block nodes. While the
 * template is scanned, the current node, the stack of open blocks and startIndex are shared, so
 * later text and placeholders go into the innermost open block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolviVio.Placeholders.Commands;
using MFilesAPI;

namespace SolviVio.Placeholders
{
    public static class PlaceholderTemplateParser
    {
        /// <summary>
        /// Matching a single placholder, which is hopefully known to us.
        /// </summary>
        private const string LegacyMatchPlaceholder = "%\\S*?%";

        /// <summary>
        /// Unlike the legacy pattern, the character after the opening % must be an uppercase
        /// letter, '|' or '.'. For example, "%20x%" matches the legacy pattern but not this one, so
        /// it stays plain text.
        /// </summary>
        private const string UrlFriendlyMatchPlaceholder = "%[A-Z|\\.]+\\S*?%";

        /// <summary>
        /// Matching a single level in a placholder.
        /// </summary>
        private const string MatchLevelSimple = "([^\\{%}\\.\\s]+)(?:\\.|%)";

        /// <summary>
        /// Matching a single level in a placholder with numeric qualifier.
        /// </summary>
        private const string MatchLevelDigit = "([^\\{%}\\.\\s]+)_(\\d+)(?:\\.|%)";

        private const string MatchLevelCurly = @"([^\{%}\.\s]+)_\{(.+?)\}(?:\.|%)";

        /// <summary>
        /// Matching a single level in a placholder.
        /// </summary>
        private const string MatchLevelAll = "([^\\{%}\\.\\s]+)_(\\d+)(?:\\.|%)|([^\\{%}\\.\\s]+)_\\{(.+?)\\}(?:\\.|%)|([^\\{%}\\.\\s]+)(?:\\.|%)";

        /// <summary>
        /// Parses a template into the root node.
        /// </summary>
        /// <param name="root">Root node that takes in the parsed tree.</param>
        /// <param name="cmdProviders">Available commands.</param>
        /// <param name="template">Template text.</param>
        public static void ParseTemplate(PlaceholderTemplateNode root, CommandProviders cmdProviders, string template, Options options = null)
        {
            if (root == null)
            {
                throw new ArgumentNullException("root");
            }

            if (cmdProviders == null)
            {
                throw new ArgumentNullException("cmdProviders");
            }

            // A null or empty template adds nothing to root.
            if (String.IsNullOrEmpty(template))
            {
                return;
            }

            // With no options given, the defaults apply, so URL friendly matching is on.
            options = options ?? new Options();

            var node = root;
            var openedBlocks = new Stack<Block>();
            
            var matchPlaceholder = new Regex(
                options.UrlFriendlyPlaceholderMatching
                    ? PlaceholderTemplateParser.UrlFriendlyMatchPlaceholder
                    : PlaceholderTemplateParser.LegacyMatchPlaceholder,
                RegexOptions.Multiline
            );
            var mPlaceholder = matchPlaceholder.Match(template);
            var startIndex = 0;

            while (mPlaceholder.Success)
            {
                string ph = mPlaceholder.Groups[0].Value;

                // Any text since the end of the previous match becomes a static node under the
                // current node, which may be an open block.
                if (mPlaceholder.Index > startIndex)
                {
                    string plainText = template.Substring(startIndex, mPlaceholder.Index - startIndex);
                    var placholderText = new StaticPlaceholderText(node, plainText);
                    node.AppendChild(placholderText);
                }

                // ParsePlaceholder always returns at least one level, so the call to Last() below
                // has an element to return.
                List<LevelInfo> placeholderLevels = ParsePlaceholder(ph);

                // Create handlers for the placeholder levels
                foreach (var level in placeholderLevels)
                {
                    IPlaceholderCommandProvider provider = null;

                    // An unrecognised command still gets an UnknownPlaceholder handler, so parsing
                    // goes on and the handler can report the problem later.
                    if (cmdProviders.TryGetValue(level.Command, out provider))
                    {
                        level.Handler = provider.GetHandler();
                    }
                    else
                    {
                        level.Handler = new UnknownPlaceholder();
                    }
                }

                // Check closing block.
                var cmdHandler = placeholderLevels.Last().Handler as BlockCommandHandler;
                // Only the handler of the last level decides about blocks. Closing is checked
                // before the placeholder is appended, so the closing placeholder lands in the
                // block's parent rather than inside the block.
                if (cmdHandler != null
                    && openedBlocks.Count > 0
                    && cmdHandler.ClosesBlock(openedBlocks.Peek())
                ) {
                    cmdHandler.ClosedBlock = openedBlocks.Pop();
                    // After the pop, the current node falls back to the next enclosing open block,
                    // or to root when none is left.
                    node = openedBlocks.Count > 0 ? openedBlocks.Peek() : root;
                }

                var templatePart = new Placeholder(node);
                node.AppendChild(templatePart);

                foreach (var level in placeholderLevels) 
                {
                    var placeholderLevel = new PlaceholderLevel(
                        templatePart,
                        level.Handler,
                        level.Type,
                        level.Command,
                        level.Parameter
                    );

                    templatePart.AppendChild(placeholderLevel);
                    // Init runs after the level is appended, so the handler receives a level that
                    // is already attached to its placeholder.
                    level.Handler.Init(placeholderLevel); // Per expression handler initializations
                }

                // Close the block with the closing placeholder.
                if (cmdHandler != null && cmdHandler.ClosedBlock != null)
                {
                    cmdHandler.ClosedBlock.Close(templatePart);
                }
                
                // Check opening block.
                if (cmdHandler != null && cmdHandler.OpensBlock())
                {
                    // The opening placeholder has already been appended to the current node, and
                    // the new block follows it as a sibling. The block then becomes the current
                    // node until a closing placeholder pops it.
                    cmdHandler.OpenedBlock = new Block(node, templatePart);
                    node.AppendChild(cmdHandler.OpenedBlock);

                    openedBlocks.Push(cmdHandler.OpenedBlock);
                    node = cmdHandler.OpenedBlock;
                }

                // The next static text starts right after the matched placeholder, including both
                // % signs.
                startIndex = mPlaceholder.Index + mPlaceholder.Groups[0].Length;
                mPlaceholder = mPlaceholder.NextMatch();
            }

            // Any text after the last placeholder, or the whole template when nothing matched,
            // becomes a final static node.
            if (startIndex < template.Length)
            {
                string plainText = template.Substring(startIndex, template.Length - startIndex);
                var placholderText = new StaticPlaceholderText(node, plainText);
                node.AppendChild(placholderText);
            }
        }

        /// <summary>
        /// Parses a placeholder.
        /// </summary>
        /// <param name="text">Placeholder text.</param>
        /// <returns>List of found levels.</returns>
        public static List<LevelInfo> ParsePlaceholder(string text)
        {
            var levels = new List<LevelInfo>();

            // Match all the levels to containers
            var matchLevel = new Regex(MatchLevelAll, RegexOptions.None);
            // The alternation is tried in order: numeric qualifier, then braced qualifier, then a
            // plain command. Each level must end in '.' or '%'. For example, "%P_844.TITLE%"
            // yields P with 844, then TITLE.
            var mLevel = matchLevel.Match(text);
            while (mLevel.Success)
            {
                // Groups 1-2 belong to the numeric form, 3-4 to the braced form (for example
                // "P_{p844}" gives P and p844), and 5 to the plain form. Only the alternative that
                // matched has successful groups.
                Group cmdD = mLevel.Groups[1];
                Group qD = mLevel.Groups[2];

                Group cmdC = mLevel.Groups[3];
                Group qC = mLevel.Groups[4];

                Group cmdS = mLevel.Groups[5];

                var level = new LevelInfo();
                if (cmdD.Success && qD.Success)
                {
                    level.Type = PlaceholderLevelType.WithQualifierNoDelimiter;
                    level.Command = cmdD.Value;
                    level.Parameter = qD.Value;
                }
                else if (cmdC.Success && qC.Success)
                {
                    level.Type = PlaceholderLevelType.WithQualifierDelimited;
                    level.Command = cmdC.Value;
                    level.Parameter = qC.Value;
                }
                else if (cmdS.Success)
                {
                    level.Type = PlaceholderLevelType.SimpleWithoutQualifier;
                    level.Command = cmdS.Value;
                }
                levels.Add(level);

                mLevel = mLevel.NextMatch();
            }

            // Not valid 'level' found. Maybe a plain word?
            if (levels.Count == 0)
            {
                // When no level matches, for example "%{x}%" where "x" is followed by '}' instead
                // of '.' or '%', the whole text minus its surrounding % signs is used as one plain
                // command.
                var level = new LevelInfo();
                level.Type = PlaceholderLevelType.SimpleWithoutQualifier;
                level.Command = text.Trim(new char[] { '%' });
                levels.Add(level);
            }

            return levels;
        }

        /// <summary>
        /// Parser switches, usually built by PlaceholderTemplateSettings.GetParsingOptions.
        /// </summary>
        public class Options
        {
            /// <summary>
            /// Gets or sets a value indicating whether URL friendly placeholder matching is used.
            /// </summary>
            public bool UrlFriendlyPlaceholderMatching { get; set; } = true;
        }

    }

    /// <summary>
    /// Holds one parsed level. Handler is filled in after parsing and before a PlaceholderLevel is
    /// created from the record.
    /// </summary>
    public class LevelInfo
    {
        public PlaceholderLevelType Type;
        public string Command;
        public string Parameter;
        public PlaceholderCommandHandler Handler;
    }
}
