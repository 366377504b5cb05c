namespace CyviRel.Common.Types.Attributes
{
    using System;

    /// <summary>
    /// Tags types that are managed-only. This means that the type should only appear in
    /// managed clients and should not be accessible via native interfaces.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ManagedOnlyTypeAttribute : Attribute
    {
        /// <summary>
        /// Specifies the prefix of member fields (or members without specific field names)
        /// are not present in the ICF interface definition. Normally fields will be prefixed
        /// with the initials of the type in which they are defined. Specify this if that is
        /// not the case and an explicit substring should be used instead.
        /// </summary>
        public string FieldPrefix { get; set; }
    }
}
