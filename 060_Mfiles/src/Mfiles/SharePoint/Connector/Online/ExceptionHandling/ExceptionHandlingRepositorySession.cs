/*
 * Wraps a group-collecting repository session. A failure in a call routed through Invoke is first
 * written to the error log and then rethrown as a ConnectorException, and any other exception type
 * is converted through ExceptionConverter. The logged text is the exception's own message, or its
 * inner exception's message when that is empty, passed through WithoutLineEndings. Authorization
 * details come from the wrapped session when it provides them.
 */
using Mfiles.Connectors.Wrapping;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Logging;
using System;

namespace Mfiles.SharePoint.Connector.Online.ExceptionHandling
{
    public sealed class ExceptionHandlingRepositorySession :
        ConnectorGroupCollectingRepositorySessionWrapper,
        IAuthorizationInfoSource
    {
        public AuthorizationInformation AuthorizationInformation
        {
            get { return (instance as IAuthorizationInfoSource)?.AuthorizationInformation; }
        }

        public ExceptionHandlingRepositorySession(IConnectorGroupCollectingRepositorySession instance) : base(instance) { }

        private static ConnectorException GuaranteeConnectorException(Exception e)
        {
            if (e is ConnectorException ce)
            {
                return ce;
            }
            return ExceptionConverter.ConvertException(e);
        }

        protected override void Invoke(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                // Logging comes before conversion, so the log entry records the original exception
                // and its message, not the converted one.
                LogException(e);
                throw GuaranteeConnectorException(e);
            }
        }

        protected override TR Invoke<TR>(Func<TR> f)
        {
            try
            {
                return f();
            }
            catch (Exception e)
            {
                LogException(e);
                throw GuaranteeConnectorException(e);
            }
        }

        private static void LogException(Exception e)
        {
            string message = ExtractAndCleanErrorMessage(e);

            // TargetSite can be null, for example for an exception that was never thrown, and then
            // a null method name is passed.
            MfLog.Error(e, message ?? "", false, e.TargetSite?.Name);
        }

        private static string ExtractAndCleanErrorMessage(Exception e)
        {
            string message = e.Message;

            if (string.IsNullOrEmpty(message))
            {
                // Example: an exception with an empty Message and no inner exception is logged as
                // "No error message".
                message = e.InnerException?.Message ?? "No error message";
            }

            return message.WithoutLineEndings();
        }
    }
}
