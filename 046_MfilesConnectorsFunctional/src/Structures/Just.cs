/*
 * Holds a value that must not be null; the constructor throws ArgumentNullException otherwise.
 */
using System;

namespace Mfiles.Connectors.Functional.Structures
{
    public struct Just<T>
    {
        public T Value { get; }

        public Just(T value)
        {
            if (((object) value) == null)
                throw new ArgumentNullException(nameof(value));

            Value = value;
        }
    }
}
