namespace SolviVio.Configuration.Placeholders
{
    /// <summary>
    /// PlaceholderLevel enumeration describes the nesting level of connected placeholder &lt;-&gt; options
    /// </summary>
    public enum PlaceholderLevelType
    {
        /// <summary>
        /// Unset level.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Base level, single dot, no nesting.
        /// </summary>
        Simple = 1,

        /// <summary>
        /// Nested, combined ordered parameter e.g. {myStuff:AA:12}
        /// </summary>
        ComplexDigit = 2,

        /// <summary>
        /// Nested, combined named parameter e.g. *Property Value {The property:PropertyValue}*
        /// </summary>
        ComplexCurly = 3,
    }
}
