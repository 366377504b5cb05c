using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.IntelligenceServices.Exceptions
{
    /// <summary>
    /// Thrown when an intelligence service configuration is invalid.
    /// </summary>
    [Serializable]
    public class IntelligenceServiceConfigurationException
        : System.Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public IntelligenceServiceConfigurationException()
            : base()
        {   // no-op
        }

        /// <summary>
        /// Construct an exception with a message.
        /// </summary>
        /// <param name="message">Exception details.</param>
        public IntelligenceServiceConfigurationException(string message)
            : base(message)
        {   // no-op
        }

        /// <summary>
        /// Construct an exception with a message and an inner exception
        /// </summary>
        /// <param name="message">Exception details.</param>
        /// <param name="innerException">An exception that caused this exception.</param>
        public IntelligenceServiceConfigurationException(String message, Exception innerException)
            : base(message, innerException)
        {   // no-op
        }

        /// <summary>
        /// Standard serialization constructor.
        /// </summary>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Streaming context.</param>
        protected IntelligenceServiceConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {   // no-op        
        }
    }


    /// <summary>
    /// Thrown when running an intelligence service fails.
    /// </summary>
    [Serializable]
    public class IntelligenceServiceExecutionException
        : System.Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public IntelligenceServiceExecutionException()
            : base()
        {   // no-op
        }

        /// <summary>
        /// Construct an exception with a message.
        /// </summary>
        /// <param name="message">Exception details.</param>
        public IntelligenceServiceExecutionException(string message)
            : base(message)
        {   // no-op
        }

        /// <summary>
        /// Construct an exception with a message and an inner exception
        /// </summary>
        /// <param name="message">Exception details.</param>
        /// <param name="innerException">An exception that caused this exception.</param>
        public IntelligenceServiceExecutionException(String message, Exception innerException)
            : base(message, innerException)
        {   // no-op
        }

        /// <summary>
        /// Standard serialization constructor.
        /// </summary>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Streaming context.</param>
        protected IntelligenceServiceExecutionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {   // no-op        
        }
    }


    /// <summary>
    /// Thrown when an intelligence service initialization fails.
    /// </summary>
    [Serializable]
    public class IntelligenceServiceInitializationException
        : System.Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public IntelligenceServiceInitializationException()
            : base()
        {   // no-op
        }

        /// <summary>
        /// Construct an exception with a message.
        /// </summary>
        /// <param name="message">Exception details.</param>
        public IntelligenceServiceInitializationException(string message)
            : base(message)
        {   // no-op
        }

        /// <summary>
        /// Construct an exception with a message and an inner exception
        /// </summary>
        /// <param name="message">Exception details.</param>
        /// <param name="innerException">An exception that caused this exception.</param>
        public IntelligenceServiceInitializationException(String message, Exception innerException)
            : base(message, innerException)
        {   // no-op
        }

        /// <summary>
        /// Standard serialization constructor.
        /// </summary>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Streaming context.</param>
        protected IntelligenceServiceInitializationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {   // no-op        
        }
    }
}
