/*
 * Translates exceptions from Graph calls into the connector's exception types, going through
 * GraphException to read the error type, code, value and message. Only not-found and bad-request
 * service errors become NotFoundException; everything else becomes an unidentified
 * ConnectorException whose message carries the type and code.
 */
using Mfiles.SharePoint.Connector.Online.Adaptors.AzureAD;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.ExternalRepositories;
using System;
using CyviRel.Logging;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    class GraphExceptionConverter
    {
        public static GraphException ConvertToGraphException(Exception ex)
        {
            return new GraphException(ex);
        }

        public static ConnectorException ConvertException(GraphException ex)
        {
            var errorCode = ex.ErrorValue;
            // A non-zero numeric code wins over the string error value; for example, ErrorCode 403
            // gives "[Error code: 403]", while code 0 leaves ErrorValue in the message.
            if (ex.ErrorCode != 0)
            {
                errorCode = ex.ErrorCode.ToString();
            }

            MfLog.Debug($"Converting exception of type {ex.ErrorTypeName} with error code {errorCode}");

            if (ex.ErrorTypeName == "ServiceException" && ex.Source == "Microsoft.Graph.Core")
            {
                // Bad requests (400) are also classified as not found, so GraphClient remembers
                // such ids as missing too.
                if (ex.ErrorValue == "Request_ResourceNotFound" || ex.ErrorValue == "Request_BadRequest" || ex.ErrorCode == 404 || ex.ErrorCode == 400)
                {
                    return new NotFoundException(ex.Message, ex);
                }
            }

            var message = !string.IsNullOrEmpty(ex.ErrorMessage) ? ex.ErrorMessage : ex.Message;
            var exceptionMessage = $"{ex.ErrorTypeName} [Error code: {errorCode}]: {message}";

            return new ConnectorException(ErrorType.UnidentifiedError, exceptionMessage, ex);
        }

        /// <summary>
        /// The overload is chosen by static type: an argument typed Exception, even one that is
        /// already a GraphException, is wrapped in a new GraphException first.
        /// </summary>
        public static ConnectorException ConvertException(Exception ex)
        {
            return ConvertToConnectorException(ex);
        }

        private static ConnectorException ConvertToConnectorException(Exception ex)
        {
            return ConvertException(new GraphException(ex));
        }
    }
}
