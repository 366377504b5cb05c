using System;
using System.Net;
using System.Runtime.Serialization;

namespace CyviRel.ServerBackends.Client.Http
{
    /// <summary>
    /// Represents an error that occurs when attempting to communicate with a remote service.
    /// </summary>
    [Serializable]
    public class HttpClientException : Exception
    {
        /// <summary>
        /// Gets the HTTP status code sent from the remote service.
        /// </summary>
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpClientException"/> class.
        /// </summary>
        public HttpClientException() : this(HttpStatusCode.InternalServerError, "", null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpClientException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public HttpClientException(string message) : this(HttpStatusCode.InternalServerError, message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpClientException"/> class with a specified error message 
        /// and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public HttpClientException(string message, Exception innerException) : this(HttpStatusCode.InternalServerError, message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpClientException"/> class.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
        /// <exception cref="ArgumentNullException"><paramref name="info"/> is <c>null</c>.</exception>
        /// <exception cref="SerializationException">The class name is <c>null</c> or <see cref="Exception.HResult"/> is zero (0).</exception>
        protected HttpClientException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpClientException"/> class with a specified error message.
        /// </summary>
        /// <param name="statusCode">The HTTP status code representing the error.</param>
        /// <param name="message">The message that describes the error.</param>
        public HttpClientException(HttpStatusCode statusCode, string message) : this(statusCode, message, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpClientException"/> class with a specified error message 
        /// and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="statusCode">The HTTP status code representing the error.</param>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public HttpClientException(HttpStatusCode statusCode, string message, Exception innerException) : base(message, innerException)
        {
            // Every constructor without a status code passes InternalServerError, so StatusCode is
            // always set even for errors that did not come from an HTTP response.
            this.StatusCode = statusCode;
        }
    }
}
