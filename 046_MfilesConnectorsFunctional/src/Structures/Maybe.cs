/*
 * Optional value: HasValue is set only by the private Just-based constructor, so new Maybe<T>() or
 * default means no value, and Value then holds default(T).
 */
using System;

namespace Mfiles.Connectors.Functional.Structures
{
    public struct Maybe<T>
    {
        public bool HasValue { get; }
        public T Value { get; }

        private Maybe(Just<T> value)
        {
            this.Value = value.Value;
            HasValue = true;
        }

        public TR Match<TR>(Func<TR> onNothing, Func<T, TR> onSomething)
        {
            return HasValue ? onSomething(this.Value) : onNothing();
        }

        public static implicit operator Maybe<T>(Nothing f)
        {
            return new Maybe<T>();
        }

        public static implicit operator Maybe<T>(Just<T> just)
        {
            return new Maybe<T>(just);
        }

        public static implicit operator Maybe<T>(T value)
        {
            // A null value converts to an empty Maybe instead of letting Just throw.
            return ((object) value) != null ? new Maybe<T>(new Just<T>(value)) : new Maybe<T>();
        }
    }
}
