/*
 * A serializable exception with message, inner-exception and serialization constructors matching
 * the base Exception, so it can carry a cause and cross serialization boundaries.
 */
using System;
using System.Runtime.Serialization;

namespace Fenleno.RestDataProvider.Exceptions
{
    [Serializable]
    public class FetchingResourcesException : Exception
    {
        public FetchingResourcesException()
        {
        }

        public FetchingResourcesException(string message) : base(message)
        {
        }

        public FetchingResourcesException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected FetchingResourcesException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
