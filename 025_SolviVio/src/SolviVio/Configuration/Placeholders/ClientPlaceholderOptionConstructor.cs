namespace SolviVio.Configuration.Placeholders
{
    /// <summary>
    /// Describes the builtin ways to extend the <see cref="ClientPlaceholder"/>s
    /// available in this VAF.
    /// </summary>
    public enum ClientPlaceholderOptionConstructor
    {
        /// <summary>
        /// Unset behavior. Do not use.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Extend the placeholder by object type.
        /// </summary>
        ObjTypes = 1,

        /// <summary>
        /// Extend the placeholder by property definition.
        /// </summary>
        PropertyDefs = 2,

        /// <summary>
        /// Extend the placeholder by object class (with optional base type).
        /// </summary>
        ObjClasses = 3,

        /// <summary>
        /// Extend the palceholder by workflow state.
        /// </summary>
        WorkflowStates = 5,

        /// <summary>
        /// Extend with a specified user string.
        /// </summary>
        UserString = 99
    }
}
