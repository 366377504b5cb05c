namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    /// <summary>
    /// Puts text into a string literal of the boolean expression language.
    /// </summary>
    internal static class OaParserHelper
    {
        /// <summary>
        /// Escapes the characters the expression parser reads specially inside a string literal
        /// (backslash and double quote), so the parser gives back the text as it is.
        /// </summary>
        internal static string EscapeSpecialChars(string text) => text?.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
