/*
 * A serializable exception offering empty, message, message-with-inner and serialization
 * constructors, each forwarding unchanged to the base Exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Fenleno.RestDataProvider.Exceptions
{
    [Serializable]
    public class NamedValueStorageException : Exception
    {
        public NamedValueStorageException()
        {
        }

        public NamedValueStorageException(string message) : base(message)
        {
        }

        public NamedValueStorageException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NamedValueStorageException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
