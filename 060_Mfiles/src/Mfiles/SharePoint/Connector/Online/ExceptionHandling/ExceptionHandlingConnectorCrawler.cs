/*
 * Wraps a connector crawler so that any exception from a call routed through the inherited Invoke
 * methods leaves only as a ConnectorException. An exception that already has that type is rethrown
 * as the same object, and any other type goes through ExceptionConverter.ConvertException.
 * Authorization details are passed on from the wrapped crawler when it exposes them.
 */
using Mfiles.Connectors.Wrapping;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using System;

namespace Mfiles.SharePoint.Connector.Online.ExceptionHandling
{
    public class ExceptionHandlingConnectorCrawler :
        ConnectorCrawlerWrapper,
        CyviRel.Logging.IAuthorizationInfoSource
    {
        public CyviRel.Logging.AuthorizationInformation AuthorizationInformation
        {
            // Gives null rather than throwing when the wrapped instance does not implement
            // IAuthorizationInfoSource.
            get { return (instance as CyviRel.Logging.IAuthorizationInfoSource)?.AuthorizationInformation; }
        }

        public ExceptionHandlingConnectorCrawler(IConnectorCrawler instance) : base(instance) { }

        private ConnectorException GuaranteeConnectorException(Exception e)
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
                // The exception object is thrown with a plain throw, so a ConnectorException
                // raised below gets its stack trace reset to this point.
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
                throw GuaranteeConnectorException(e);
            }
        }
    }
}
