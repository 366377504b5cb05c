using System;
using Mfiles.Connectors.Functional.Structures;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace Mfiles.Connectors.Functional.Utilities
{
    /// <summary>
    /// Partial application: each Apply overload fixes the first argument and returns a function
    /// over the rest.
    /// </summary>
    public static class FunctionalExtensions
    {
        public static Func<TR> Apply<T1, TR>(this Func<T1, TR> f, T1 t1)
        {
            return () => f(t1);
        }

        public static Func<T2, TR> Apply<T1, T2, TR>(this Func<T1, T2, TR> f, T1 t1)
        {
            return t2 => f(t1, t2);
        }

        public static Func<T2, T3, TR> Apply<T1, T2, T3, TR>(this Func<T1, T2, T3, TR> f, T1 t1)
        {
            return (t2, t3) => f(t1, t2, t3);
        }

        public static Func<T2, T3, T4, TR> Apply<T1, T2, T3, T4, TR>(this Func<T1, T2, T3, T4, TR> f, T1 t1)
        {
            return (t2, t3, t4) => f(t1, t2, t3, t4);
        }

        public static Func<T2, T3, T4, T5,  TR> Apply<T1, T2, T3, T4, T5, TR>(this Func<T1, T2, T3, T4, T5 , TR> f, T1 t1)
        {
            return (t2, t3, t4, t5) => f(t1, t2, t3, t4, t5);
        }

        /// <summary>
        /// Value types always succeed; a null reference or nullable either throws
        /// ArgumentNullException or, when catchArgumentNullException is true, becomes a failed
        /// result.
        /// </summary>
        public static StepResult<T> AsStepResult<T>(this T @this, bool catchArgumentNullException)
        {
            // Is T a value type (eg. int, long, float, decimal, boolean, DateTime)?
            if (default(T) != null)
                return StepResult<T>.Success(@this);

            // T is a reference type or a nullable type, so @this may be null.
            bool isNull = ((object) @this) == null;

            // Either throw an exception or return an exception result.
            if (isNull && !catchArgumentNullException)
                throw new ArgumentNullException();
            else if (isNull && catchArgumentNullException)
                return StepResult<T>.Failure(new ConnectorException("Null value received."));

            // Execution reaches this line only if @this is not null
            return StepResult<T>.Success(@this);
        }

        /// <summary>
        /// Throws on null rather than returning a failure.
        /// </summary>
        public static StepResult<T> AsStepResult<T>(this T @this)
        {
            return AsStepResult<T>(@this, false);
        }
    }
}
