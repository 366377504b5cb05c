/*
 * Format strings and matching anchored regexes for two- and three-part parenthesized numeric
 * identifiers. Only the two-part pattern accepts a negative second number.
 */
namespace SolviVio.Configuration 
{ 
    public static class MFIdentifierFormatConstants
    {
        public static readonly string ObjIDFormat = "({0}-{1})";
        public static readonly string ObjIDRegEx = @"^\(([0-9]+)-(\-?[0-9]+)\)$";
        public static readonly string ObjVerFormat = "({0}-{1}-{2})";
        public static readonly string ObjVerRegEx = @"^\(([0-9]+)-([0-9]+)-([0-9]+)\)$";
    }
}
