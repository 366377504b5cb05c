namespace SolviVio.Common
{
    using System;

    /// <summary>
    /// Provides an options mask for <see cref="MFSearchBuilder"/> event handler filtering
    /// searches.
    /// </summary>
    [Flags]
    public enum MFEventFilterOptions
    {
        /// <summary>
        /// No options are applied.
        /// </summary>
        None = 0,

        /// <summary>
        /// Ignore templates.
        /// </summary>
        IgnoreTemplates = 0x1,
        /// <summary>
        /// Ignore records.
        /// </summary>
        IgnoreRecords = 0x2,
        /// <summary>
        /// The event is raised in a template context.
        /// </summary>
        Template = 0x4,
        /// <summary>
        /// The event is raised in a record context.
        /// </summary>
        Record = 0x8,
    }
}
