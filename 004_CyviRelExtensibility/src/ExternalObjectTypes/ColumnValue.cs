using System;

namespace CyviRel.Extensibility.ExternalObjectTypes
{
    /// <summary>
    /// Intentionally not documented, for future use
    /// </summary>
    [Serializable]
    public class ColumnValue
    {
        /// <summary>
        /// Holds the previous value next to the current one, so a change can be read from a single
        /// instance.
        /// </summary>
        public ColumnDefinition Definition { get; set; }

        public object PreviousValue { get; set; }

        public object Value { get; set; }
    }
}
