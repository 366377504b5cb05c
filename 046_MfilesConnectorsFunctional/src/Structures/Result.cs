/*
 * Holds either a result value or an exception, built only through Success and Failure; Match calls
 * the handler for whichever side is set.
 */
using System;

namespace Mfiles.Connectors.Functional.Structures
{
    public sealed class Result<T>
    {
        public Maybe<T> Data { get; }
        public Maybe<Exception> Error { get; }
        public bool Successful => Data.HasValue;

        private Result(Maybe<Exception> error, Maybe<T> data)
        {
            // Both or neither being set is rejected; since Just refuses null, Success(null) and
            // Failure(null) throw ArgumentNullException before reaching here.
            if (data.HasValue == error.HasValue)
                throw new InvalidOperationException("Either error or data should have a value, but not both.");

            Error = error;
            Data = data;
        }

        public TR Match<TR>(Func<Exception, TR> onFailed, Func<T, TR> onSucceeded)
        {
            return Successful ? onSucceeded(this.Data.Value) : onFailed(this.Error.Value);
        }

        public static Result<T> Success(T data)
        {
            return new Result<T>(new Nothing(), new Just<T>(data));
        }

        public static Result<T> Failure(Exception error)
        {
            return new Result<T>(new Just<Exception>(error), new Nothing());
        }
    }
}
