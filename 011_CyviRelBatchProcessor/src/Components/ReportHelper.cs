using System;
using System.Linq;
using System.Text;

namespace CyviRel.BatchProcessor.Components
{
    public static class ReportHelper
    {
        /// <summary>
        /// A null input throws. An empty string is quoted as "" so that an empty field can be told
        /// apart from a missing one, and for example a"b,c becomes "a""b,c".
        /// </summary>
        public static string EscapeStringForCsv(string inputString)
        {
            //Escape commas (wrap fields containing commas in double quotes)
            //Escape new lines(wrap fields containing commas in double quotes)
            //Escape double quotes by preceeding each one with another double quote

            if (inputString.Contains(",") || inputString.Contains("\"") || inputString.Contains("\r") || inputString.Contains("\n") || inputString == "")
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("\"");
                // Each quote character is doubled while the string is copied inside the
                // surrounding quotes.
                foreach (char nextChar in inputString)
                {
                    sb.Append(nextChar);
                    if (nextChar == '"')
                    {
                        sb.Append("\"");
                    }
                }
                sb.Append("\"");

                return sb.ToString();
            }

            return inputString;
        }
    }
}
