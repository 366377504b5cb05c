/*
 * Maps exceptions raised while talking to SharePoint onto the connector's exception types. General
 * exceptions enter through ConvertException(Exception): web errors and server null-reference
 * errors are handled directly, and anything else is wrapped in OnlineSharePointException and
 * classified by its ErrorTypeName, ErrorCode, Source and ErrorValue. Results that match no known
 * case become a generic ConnectorException with ErrorType.Default.
 */
using System;
using System.Net;
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Logging;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    internal class ExceptionConverter
    {
        /// <summary>
        /// Existing connector exceptions are returned as they are, so they are not wrapped a second
        /// time. Because e is typed Exception, the general ConvertException overload is the one
        /// called here.
        /// </summary>
        public static ConnectorException GuaranteeConnectorException(Exception e)
        {
            if (e is ConnectorException)
            {
                return (ConnectorException)e;
            }

            return ConvertException(e);
        }

        /**
         * Convert a remote repository API exception to a connector API exception.
         */
        public static ConnectorException ConvertException(OnlineSharePointException ex)
        {
            MfLog.Error(ex, $"Converting exception of type {ex.ErrorTypeName} with error code {ex.ErrorCode}");

            // This code-specific check runs before the switch, so it takes precedence over any
            // mapping by type name.
            if (ex.ErrorTypeName == "Microsoft.SharePoint.SPException" && ex.ErrorCode == -2113929210)
            {
                return new NotFoundException(ex.Message, ex);
            }

            // For Graph errors, both NotFound and BadRequest become NotFoundException. Any other
            // ErrorValue falls through to the switch, which has no "ServiceException" case, so it
            // ends in the generic default.
            if (ex.ErrorTypeName == "ServiceException" && ex.Source == "Microsoft.Graph.Core")
            {
                if (ex.ErrorValue == "NotFound" || ex.ErrorValue == "BadRequest")
                {
                    return new NotFoundException(ex.Message, ex);
                }
            }

            switch (ex.ErrorTypeName)
            {
                case "ServerUnauthorizedAccessException":
                    return new AccessDeniedException(ex.Message, ex);
                case "IdcrlException":
                    return new AuthenticationFailedException(ex.Message, ex);
                case "Microsoft.SharePoint.SPFileCheckOutException":
                    return ConvertCheckOutException(ex);
                case "System.UnauthorizedAccessException":
                    return new AccessDeniedException(ex.Message, ex);
                case "System.IO.FileNotFoundException":
                    return new NotFoundException(ex.Message, ex);
                case "Microsoft.SharePoint.SPFileLockException":
                    return new AlreadyLockedException(ex.Message, ex);
                case "System.ArgumentException":
                    return ConvertArgumentException(ex);
                default:
                    // The message combines type name, code and text, for example "X [Error code
                    // 5]: msg".
                    string message = $"{ex.ErrorTypeName} [Error code {ex.ErrorCode}]: {ex.Message}";
                    return new ConnectorException(ErrorType.Default, message, ex);
            }
        }

        /**
         * Convert a general exception to a connector API exception.
         */
        public static ConnectorException ConvertException(Exception ex)
        {
            // A WebException is logged here and again by the OnlineSharePointException overload
            // during its classification.
            MfLog.Error(ex, "Convert exception.");
            /// ServerObjectNullReferenceException typically means that something isn't found;
            /// so grouping it into 404.

            switch (ex)
            {
                case WebException webException:
                    return ConvertWebException(webException);
                case ServerObjectNullReferenceException serverObjectNullReferenceException:
                    return new NotFoundException(serverObjectNullReferenceException.Message, serverObjectNullReferenceException);
            }
            return ConvertToConnectorException(ex);
        }

        private static ConnectorException ConvertWebException(Exception ex)
        {
            HttpWebResponse exResponse = (HttpWebResponse)((WebException)ex).Response;
            // Classification runs first so that the throttling exception can carry the classified
            // exception as its inner exception.
            var connectorException = ConvertToConnectorException(ex);

            // Only HTTP 429 gets the throttling message. Other statuses, including 503, return the
            // classified exception unchanged.
            if (exResponse != null && exResponse.StatusCode == ((HttpStatusCode)429))
            {
                return new ConnectorException("Your connection has been throttled by SharePoint. Please try again later.", connectorException);
            }

            return connectorException;
        }

        private static ConnectorException ConvertToConnectorException(Exception ex)
        {
            // The argument's static type is OnlineSharePointException, so the specific overload is
            // chosen and the general one is not re-entered.
            return ConvertException(new OnlineSharePointException(ex));
        }

        private static ConnectorException ConvertArgumentException(OnlineSharePointException ex)
        {
            // 0x80070057
            if (ex.ErrorCode == -2147024809)
            {
                // This might also be a not found
                return new NotFoundException(ex.Message, ex);
            }

            // No exact equivalent error, let's use the general one
            return new ConnectorException(ErrorType.Default, ex.Message, ex);
        }

        /// <summary>
        /// Only this one error code counts as a lock conflict. Every other check-out failure gets
        /// the generic type.
        /// </summary>
        private static ConnectorException ConvertCheckOutException(OnlineSharePointException ex)
        {
            // 0x81020036
            if (ex.ErrorCode == -2130575306)
            {
                return new AlreadyLockedException(ex.Message, ex);
            }
            return new ConnectorException(ErrorType.Default, ex.Message, ex);
        }
    }
}
