/*
 * Chains connector steps so the first failure skips all later ones: each StepResult holds either
 * data or a ConnectorException. AndThen runs the next step only on success, and its plain-value
 * overload logs caught exceptions through the shared ExceptionLogger and converts them with
 * ExceptionConversion. AndWhen, AndChoose and AndHandle branch or recover, and AndFinally or
 * GetOrThrow ends a chain by returning the value or throwing the error.
 */
using System;
using Mfiles.Connectors.Functional.Utilities;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace Mfiles.Connectors.Functional.Structures
{
    /// <summary>
    /// Holds the logger outside the generic class so one setting is shared by every
    /// StepResult&lt;T&gt;; by default it does nothing.
    /// </summary>
    public abstract class StepResultBase
    {
        /// <summary>
        /// Returns or sets the action which gets executed when the execution of function chain is standing in
        /// an exception state due to a caught exception.
        /// </summary>
        public static Action<string> ExceptionLogger { get; set; } = message =>
        {
            // No-Op
        };
    }

    /// <summary>
    /// Represents an exception wrapper. Must answer the question, is the exception thrown at any point of the chain
    /// after the wrapper. StepResult is a scoped exception wrapper.
    /// </summary>
    public class StepResult<T> : StepResultBase
    {
        private Maybe<ConnectorException> Error { get; }
        private Maybe<T> Data { get; }
        public bool Successful => Data.HasValue;

        private StepResult(Maybe<ConnectorException> error, Maybe<T> data)
        {
            // Exactly one side must be set; Failure(null) and Success(null) already fail earlier
            // because Just throws ArgumentNullException.
            if (data.HasValue == error.HasValue)
                throw new InvalidOperationException("Either error or data should have a value, but not both.");

            Error = error;
            Data = data;
        }

        public TR Match<TR>(Func<ConnectorException, TR> failed, Func<T, TR> succeeded)
        {
            return Successful ? succeeded(this.Data.Value) : failed(this.Error.Value);
        }

        public StepResult<TR> AndThen<TR>(Func<T, StepResult<TR>> nextStep)
        {
            // Failures pass straight through as a failure of type TR; exceptions thrown by
            // nextStep are not caught in this overload, unlike the one below.
            return Match(StepResult<TR>.Failure, nextStep);
        }

        public StepResult<TR> AndThen<TR>(Func<T, TR> nextStep)
        {
            // Execution goes directly to the next step if a failure has been passed prior to hitting this function.
            if (!Successful)
                return new StepResult<TR>(new Just<ConnectorException>(Error.Value), new Nothing());

            // A null result for a reference TR makes Success throw ArgumentNullException, which is
            // caught here and also becomes a failure.
            try
            {
                // Existing Data is used as input to the next step.
                TR value = nextStep(Data.Value);
                return StepResult<TR>.Success(value);
            }
            catch (Exception ex)
            {
                // Trigger the exception logger.
                string message = "Exception while executing " + nextStep.Method.Name + ": " + ex.Message;
                ExceptionLogger(message);

                // An exception that already is a ConnectorException is kept as is; any other is
                // wrapped with its own message and itself as inner exception.
                return StepResult<TR>.Failure(ExceptionConversion.ConvertException(ex));
            }
        }

        public TR AndFinally<TR>(Func<T, StepResult<TR>> finalStep)
        {
            // A failure from the chain so far or from finalStep is thrown as its
            // ConnectorException.
            return AndThen(finalStep).GetOrThrow();
        }

        public TR AndFinally<TR>(Func<T, TR> finalStep)
        {
            return AndThen(finalStep).GetOrThrow();
        }

        public T GetOrElse(Func<ConnectorException, T> @else)
        {
            return Match(@else, v => v);
        }

        public T GetOrThrow()
        {
            // On failure the stored ConnectorException is thrown, so this lambda never returns a
            // T.
            return GetOrElse(ex =>
            {
                throw ex;
            });
        }

        public StepResult<T> AndWhen(bool predicate, Func<T, T> conditionalStep)
        {
            return predicate ? AndThen(conditionalStep) : this;
        }

        public StepResult<T> AndWhen(bool predicate, Func<T, StepResult<T>> conditionalStep)
        {
            return predicate ? AndThen(conditionalStep) : this;
        }

        public StepResult<T> AndWhen(Func<T, bool> predicate, Func<T, StepResult<T>> conditionalStep)
        {
            // The predicate is only evaluated on success, since Data has no value otherwise.
            if (!Successful)
                return this;

            return predicate(Data.Value) ? AndThen(conditionalStep) : this;
        }

        public StepResult<TR> AndChoose<TR>(bool predicate, Func<T, StepResult<TR>> ifTrue, Func<T, StepResult<TR>> ifFalse)
        {
            return predicate ? AndThen(ifTrue) : AndThen(ifFalse);
        }

        public StepResult<TR> AndChoose<TR>(bool predicate, Func<T, TR> ifTrue, Func<T, TR> ifFalse)
        {
            return predicate ? AndThen(ifTrue) : AndThen(ifFalse);
        }

        public StepResult<TR> AndChoose<TR>(Func<T, bool> predicate, Func<T, StepResult<TR>> ifTrue, Func<T, StepResult<TR>> ifFalse)
        {
            if (!Successful)
                return new StepResult<TR>(new Just<ConnectorException>(Error.Value), new Nothing());

            return AndChoose(predicate(Data.Value), ifTrue, ifFalse);
        }

        public StepResult<TR> AndChoose<TR>(Func<T, bool> predicate, Func<T, TR> ifTrue, Func<T, TR> ifFalse)
        {
            if (!Successful)
                return new StepResult<TR>(new Just<ConnectorException>(Error.Value), new Nothing());

            return AndChoose(predicate(Data.Value), ifTrue, ifFalse);
        }

        /// <summary>
        /// Only errors of type TEx are recovered; successes and other error types are returned
        /// unchanged.
        /// </summary>
        public StepResult<T> AndHandle<TEx>(Func<TEx, T> handler) where TEx : ConnectorException
        {
            if (Successful)
                return this;

            TEx ex = Error.Value as TEx;

            if (ex == null)
                return this;

            try
            {
                // If the handler returns null for a reference type, AsStepResult throws
                // ArgumentNullException inside this try, so that also ends as the wrapped failure
                // below.
                return handler(ex).AsStepResult();
            }
            catch (Exception ex2)
            {
                // The new failure keeps the original error as inner exception and only the handler
                // exception's message.
                return StepResult<T>.Failure(new ConnectorException("Exception handling failed: " + ex2.Message, ex));
            }
        }

        public static StepResult<T> Success(T data)
        {
            return new StepResult<T>(new Nothing(), new Just<T>(data));
        }

        public static StepResult<T> Failure(ConnectorException error)
        {
            return new StepResult<T>(new Just<ConnectorException>(error), new Nothing());
        }
    }
}
