using System;

namespace SolviVio.AppTasks
{
    /// <summary>
    /// Abstract class for a processor of a certain type of task or broadcast.
    /// </summary>
    public abstract class Processor
    {
        /// <summary>
        /// Returns the type of the directive for this processor.
        /// </summary>
        public abstract Type GetDirectiveType();

        /// <summary>
        /// Constructs the processor with the given type.
        /// </summary>
        /// <param name="type">The type of task this processor handles.</param>
        internal Processor(string type)
        {
            if (String.IsNullOrEmpty(type))
            {
                // Empty type names are rejected as well as null ones.
                throw new ArgumentNullException(nameof(type));
            }
            else if (type.Length > 64)
            {
                // Application task type names are limited to 64 characters.
                throw new ArgumentOutOfRangeException(nameof(type), type, "Application Task type names cannot exceed 64 characters.");
            }

            this.Type = type;
        }

        /// <summary>
        /// The type that this processor handles.
        /// </summary>
        public string Type { get; }
    }
}
