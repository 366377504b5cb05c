namespace SolviVio.Placeholders
{
    using SolviVio.Configuration.Placeholders;
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Provides expansion recource context.
    /// </summary>
    public interface IExpansionContext : IEnumerable
    {
        /// <summary>
        /// Type of recource context.
        /// </summary>
        ExpansionContextType ContextType { get; }

        /// <summary>
        /// Recource data type.
        /// </summary>
        Type Type { get; }

        /// <summary>
        /// Recource text.
        /// </summary>
        string Text { get; }

        /// <summary>
        /// Actual value count.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Returns a copy that contains no duplicate values.
        /// </summary>
        /// <returns>Unified context.</returns>
        IExpansionContext UniqueValues();

        /// <summary>
        /// Creates a copy of the expansion context.
        /// </summary>
        /// <returns>Copied context.</returns>
        IExpansionContext Clone();

        /// <summary>
        /// Tries to cast all values to type <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">Type identifier.</typeparam>
        /// <exception cref="InvalidCastException">Invalid cast.</exception>
        /// <returns>Enumerator for casted values.</returns>
        IEnumerable<T> SafeCast<T>();
    }
}
