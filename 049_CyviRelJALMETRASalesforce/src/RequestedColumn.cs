/*
 * Validates one column name from text, keeping the trimmed name only if it consists of word
 * characters, dots and asterisks; anything else raises ArgumentException.
 */
using System;
using System.Text.RegularExpressions;

namespace CyviRel.JALMETRA.Salesforce
{
    public class RequestedColumn
    {
        public string Name { get; private set; }

        public RequestedColumn(string columnText)
        {
            Regex regex = new Regex(@"^(?<name>[\w\.*]*)$");
            var match = regex.Match(columnText.Trim());

            if (match.Success)
            {
                this.Name = match.Groups["name"].Value;
            }
            else
            {
                throw new ArgumentException(string.Format(Resources.InvalidMapping, columnText));
            }
        }

        /// <summary>
        /// The empty string passes the pattern, so Null is a column whose name is empty.
        /// </summary>
        public static RequestedColumn Null = new RequestedColumn("");
    }
}
