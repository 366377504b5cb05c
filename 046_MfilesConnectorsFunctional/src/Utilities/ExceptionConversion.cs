using System;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace Mfiles.Connectors.Functional.Utilities
{
    /// <summary>
    /// Turns any exception into a ConnectorException, reusing it when it already is one so that
    /// wrapping never nests.
    /// </summary>
    internal static class ExceptionConversion
    {
        public static ConnectorException ConvertException(Exception originalException)
        {
            // Check if the exception is already converted or not.
            ConnectorException converted = originalException as ConnectorException;

            // Return early if the exception is already converted.
            if (converted != null)
                return converted;

            // Convert the exception to a runtime exception.
            return new ConnectorException(originalException.Message, originalException);
        }
    }
}
