/*
 * Generic result for one requested identity that holds either data or an error. Successful is true
 * exactly when Error is null. The IResponse members expose the identity and the data without their
 * static types.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class Response<TIdentity, TResponseData> : IResponse
        where TIdentity : Identity
        where TResponseData : class
    {
        public TIdentity RequestedIdentity { get; }
        Identity IResponse.RequestedIdentity => this.RequestedIdentity;

        public ErrorInfo Error { get; }
        public TResponseData Result { get; }
        object IResponse.Result => this.Result;

        public bool Successful
        {
            get { return this.Error == null; }
        }

        /// <summary>
        /// Wraps the error type in an ErrorInfo with an empty message.
        /// </summary>
        public Response( TIdentity requestedIdentity, ErrorType errorType )
            : this( requestedIdentity, new ErrorInfo( errorType, "" ) )
        { }

        public Response( TIdentity requestedIdentity, ErrorInfo error )
        {
            if (error == null)
                throw new ArgumentNullException( nameof(error) );

            RequestedIdentity = requestedIdentity;
            Error = error;
        }

        /// <summary>
        /// There is no null check, so null responseData gives a response with neither data nor
        /// error that still counts as successful.
        /// </summary>
        public Response( TIdentity requestedIdentity, TResponseData responseData )
        {
            RequestedIdentity = requestedIdentity;
            Result = responseData;
        }

        protected Response( TIdentity identity, TResponseData responseData, ErrorInfo errorInfo )
        {
            // For example, data set with a null error passes, while both set or both null throw
            // ArgumentException.
            if ((responseData != null && errorInfo != null)
                || (responseData == null && errorInfo == null))
            {
                throw new ArgumentException("One and only one of the responseData and errorInfo must be set.");
            }

            RequestedIdentity = identity;
            Result = responseData;
            Error = errorInfo;
        }
    }
}
