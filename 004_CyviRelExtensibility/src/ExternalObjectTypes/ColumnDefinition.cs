using System;

namespace CyviRel.Extensibility.ExternalObjectTypes
{
    /// <summary>
    /// Intentionally not documented, for future use
    /// </summary>
    [Serializable]
    public class ColumnDefinition
    {
        /// <summary>
        /// These are plain data holders with no checks; any values, including null names, are
        /// accepted.
        /// </summary>
        public int Ordinal { get; set; }

        public string Name { get; set; }

        public ColumnType Type { get; set; }
    }
}
