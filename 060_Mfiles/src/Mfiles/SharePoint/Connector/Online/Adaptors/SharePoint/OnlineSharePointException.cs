/*
 * Turns either a Microsoft Graph ServiceException or a CSOM ServerException into one exception
 * with a numeric code, details, a type name and a status value. It also reports the server-side
 * stack trace where one exists. Any other exception keeps only its message and stack trace.
 */
using Microsoft.Graph;
using Microsoft.SharePoint.Client;
using System;
using System.Net;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    [Serializable]
    internal class OnlineSharePointException : Exception
    {
        /// <summary>
        /// (ID)
        /// </summary>
        public int ErrorCode { get; }

        /// <summary>
        /// (Message)
        /// </summary>
        public object ErrorDetails { get; }

        public string ErrorTypeName { get; }

        /// <summary>
        /// (HTTP status code)
        /// </summary>
        public string ErrorValue { get; }

        private string _exceptionStackTrace;

        /// <summary>
        /// Overridden so that the captured stack trace is reported instead of the one from where
        /// this wrapper was thrown.
        /// </summary>
        public override string StackTrace { get => _exceptionStackTrace; }

        public OnlineSharePointException(Exception originalException) : base(originalException.Message)
        {
            //Error type.
            ErrorTypeName = originalException.GetType().Name;

            // Graph errors are recognised by type name and source rather than by type check alone.
            if (ErrorTypeName == "ServiceException" && originalException.Source == "Microsoft.Graph.Core")
            {
                ServiceException itemDoesNotExistException = (ServiceException)originalException;
                _exceptionStackTrace = itemDoesNotExistException.StackTrace;
                // Graph error codes are strings; a non-numeric code leaves ErrorCode at 0.
                _ = int.TryParse(itemDoesNotExistException.Error.Code, out int errorCode);
                ErrorCode = errorCode;
                ErrorDetails = itemDoesNotExistException.Error.Details;
                HttpStatusCode httpStatusCode = itemDoesNotExistException.StatusCode;
                // The status enum is stored by name, e.g. "NotFound".
                ErrorValue = httpStatusCode.ToString();
                Source = originalException.Source;
            }
            else if (ErrorTypeName == "ServerException")
            {
                ServerException itemDoesNotExistException = (ServerException)originalException;
                _exceptionStackTrace = itemDoesNotExistException.ServerStackTrace;
                ErrorCode = itemDoesNotExistException.ServerErrorCode;
                ErrorDetails = itemDoesNotExistException.ServerErrorDetails;
                ErrorValue = itemDoesNotExistException.ServerErrorValue;
                // Replaces the CLR type name with the type name the server reported.
                ErrorTypeName = itemDoesNotExistException.ServerErrorTypeName;
            }
            else
            {
                // Other exceptions leave ErrorCode at 0 and the remaining error properties null.
                _exceptionStackTrace = originalException.StackTrace;
            }
        }
    }
}
