/*
 * A serializable exception type with the usual four constructors, including the protected one used
 * when an instance is rebuilt from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace Fenleno.RestDataProvider.Exceptions
{
    [Serializable]
    public class ApplicationLicenseException : Exception
    {
        public ApplicationLicenseException()
        {
        }

        public ApplicationLicenseException(string message) : base(message)
        {
        }

        public ApplicationLicenseException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ApplicationLicenseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
