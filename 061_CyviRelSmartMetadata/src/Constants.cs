namespace CyviRel.SmartMetadata
{
    /// <summary>
    /// Class identifiers the classifier service compares against.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// No class has been found.
        /// </summary>
        public const int InvalidClass = -1;

        /// <summary>
        /// The built-in unclassified document class (item 0 of the classes value list).
        /// </summary>
        public const int UnclassifiedClassValueListItem = 0;
    }
}
