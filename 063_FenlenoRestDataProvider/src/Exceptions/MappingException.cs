/*
 * A serializable exception whose four constructors each pass their arguments straight to
 * Exception, including the protected serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Fenleno.RestDataProvider.Exceptions
{
    [Serializable]
    public class MappingException : Exception
    {
        public MappingException()
        {
        }

        public MappingException(string message) : base(message)
        {
        }

        public MappingException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected MappingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
