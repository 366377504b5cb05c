using CyviRel.Extensibility.Common.Exceptions;
using System ;
using System.Linq ;
using System.Runtime.Serialization ;

namespace CyviRel.Extensibility.ExternalRepositories.Exceptions
{
    /// <summary>
    /// Indicates that a object store operation was attempted on a read-only store.
    /// </summary>
    [Serializable]
    public class ReadOnlyException : ConnectorException
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ReadOnlyException()
            : base(ErrorType.Generic)
        {
            // The base constructor sets the generic error code first; this call replaces it with
            // the read-only code, so it has to run after the base constructor.
            SetHResult();
        }

        /// <summary>
        /// Create with inner exception.
        /// </summary>
        /// <param name="innerException"></param>
        public ReadOnlyException(Exception innerException) : base(ErrorType.Generic, "", innerException)
        {
            SetHResult();
        }

        /// <summary>
        /// Create with given message.
        /// </summary>
        /// <param name="message"></param>
        public ReadOnlyException(string message)
            : base(ErrorType.Generic, message)
        {
           SetHResult();
        }

        /// <summary>
        /// Create with message and inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public ReadOnlyException(string message, Exception innerException) : base(ErrorType.Generic, message, innerException)
        {
            SetHResult();
        }

        /// <summary>
        /// The HResult saved with the exception is restored by base serialization, so SetHResult is
        /// not called again here.
        /// </summary>
        protected ReadOnlyException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }


        private void SetHResult()
        {
            // The read-only condition has its own code, 2402, even though ErrorType stays Generic.
            HResult = CyviRelException.GetCyviRelErrorCode(2402u);
        }
    }

    /// <summary>
    /// Indicates that the operation tried to lock an already locked item.
    /// </summary>
    [Serializable]
    public class AlreadyLockedException : ConnectorException
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public AlreadyLockedException()
            : base(ErrorType.Generic)
        {
            SetHResult();
        }

        /// <summary>
        /// Create with inner exception.
        /// </summary>
        /// <param name="innerException"></param>
        public AlreadyLockedException(Exception innerException) : base(ErrorType.Generic, "", innerException)
        {
            SetHResult();
        }

        /// <summary>
        /// Create with message.
        /// </summary>
        /// <param name="message"></param>
        public AlreadyLockedException(string message)
            : base(ErrorType.Generic, message)
        {
           SetHResult();
        }

        /// <summary>
        /// Create with message and inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public AlreadyLockedException(string message, Exception innerException)
            : base(ErrorType.Generic, message, innerException)
        {
            SetHResult();
        }

        protected AlreadyLockedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        private void SetHResult()
        {
            // The already-locked condition uses code 2391 while ErrorType stays Generic.
            HResult = CyviRelException.GetCyviRelErrorCode(2391u);
        }
    }

    /// <summary>
    /// Indicates that override locks is ON.
    /// </summary>
    [Serializable]
    public class LockOverriddenException : ConnectorException
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public LockOverriddenException()
            : base(ErrorType.Generic)
        {
            SetHResult();
        }

        /// <summary>
        /// Create with inner exception.
        /// </summary>
        /// <param name="innerException"></param>
        public LockOverriddenException(Exception innerException) : base(ErrorType.Generic, "", innerException)
        {
            SetHResult();
        }

        /// <summary>
        /// Create with message.
        /// </summary>
        /// <param name="message"></param>
        public LockOverriddenException(string message)
            : base(ErrorType.Generic, message)
        {
           SetHResult();
        }

        /// <summary>
        /// Create with message and inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public LockOverriddenException(string message, Exception innerException)
            : base(ErrorType.Generic, message, innerException)
        {
            SetHResult();
        }

        protected LockOverriddenException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        private void SetHResult()
        {
            // The lock-overridden condition uses code 2392 while ErrorType stays Generic.
            HResult = CyviRelException.GetCyviRelErrorCode(2392u);
        }
    }

    /// <summary>
	/// Indicates version id mismatch. Typically thrown in operations where <see cref="ObjectVersionIdentity"/> sequence mismatch is an error.
    /// </summary>
    [Serializable]
    public class VersionMismatchException : ConnectorException
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public VersionMismatchException()
            : base(ErrorType.Generic)
        {
            SetHResult();
        }

        /// <summary>
        /// Create with inner exception.
        /// </summary>
        /// <param name="innerException"></param>
        public VersionMismatchException(Exception innerException) : base(ErrorType.Generic, "", innerException)
        {
            SetHResult();
        }

        /// <summary>
        /// Create with message.
        /// </summary>
        /// <param name="message"></param>
        public VersionMismatchException(string message)
            : base(ErrorType.Generic, message)
        {
           SetHResult();
        }

        /// <summary>
        /// Create with message and inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public VersionMismatchException(string message, Exception innerException)
            : base(ErrorType.Generic, message, innerException)
        {
            SetHResult();
        }

        protected VersionMismatchException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        private void SetHResult()
        {
            // A version mismatch uses code 187 while ErrorType stays Generic.
            HResult = CyviRelException.GetCyviRelErrorCode(187u);
        }
    }

    /// <summary>
    /// Indicates that <see cref="ExternalRepositoryServices.Logon"/> failed. Use the two-parameter constructor to indicate the reason that authentication failed.
    /// </summary>
	[Serializable]
    public class AuthenticationFailedException : ConnectorException
	{
        /// <summary>
        /// Read-only value of the kind provided when the exception was constructed.
        /// </summary>
        public AuthenticationFailureKind Kind { get; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public AuthenticationFailedException()
			: base(ErrorType.AuthenticationFailed)
		{
		}

        /// <summary>
        /// Create with inner exception.
        /// </summary>
        /// <param name="innerException"></param>
        public AuthenticationFailedException(Exception innerException) : base(ErrorType.AuthenticationFailed, "", innerException)
	    {
	    }

        /// <summary>
        /// Create with message.
        /// </summary>
        /// <param name="message"></param>
        public AuthenticationFailedException(string message)
            : base(ErrorType.AuthenticationFailed, message)
        {
        }

        /// <summary>
        /// Create with message and inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public AuthenticationFailedException(string message, Exception innerException)
            : base(ErrorType.AuthenticationFailed, message, innerException)
        {
        }

        /// <summary>
        /// Create with failure kind.
        /// </summary>
        /// <param name="kind"></param>
        public AuthenticationFailedException(AuthenticationFailureKind kind)
            : base(ErrorType.AuthenticationFailed)
        {
            // The constructors that take no kind leave Kind at the enum's default value.
            this.Kind = kind;
        }

        /// <summary>
        /// Create with inner exception and failure kind.
        /// </summary>
        /// <param name="innerException"></param>
        /// <param name="kind"></param>
        public AuthenticationFailedException(Exception innerException, AuthenticationFailureKind kind) :
            base(ErrorType.AuthenticationFailed, "", innerException)
        {
            this.Kind = kind;
        }

        /// <summary>
        /// Create with message and failure kind.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="kind"></param>
        public AuthenticationFailedException(string message, AuthenticationFailureKind kind)
            : base(ErrorType.AuthenticationFailed, message)
        {
            this.Kind = kind;
        }

        /// <summary>
        /// Create with message, inner exception and failure kind.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        /// <param name="kind"></param>
        public AuthenticationFailedException(string message, Exception innerException, AuthenticationFailureKind kind)
            : base(ErrorType.AuthenticationFailed, message, innerException)
        {
            this.Kind = kind;
        }

        protected AuthenticationFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // This key has to match the one written in GetObjectData, or deserialization throws.
            this.Kind = (AuthenticationFailureKind)info.GetValue("AuthenticationFailedException::Kind", typeof(AuthenticationFailureKind)) ;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The key is prefixed with the class name so it cannot collide with entries that base
            // classes write.
            info.AddValue("AuthenticationFailedException::Kind", this.Kind);
        }
    }

    /// <summary>
    /// Indicates that operation is cancelled. May be thrown by the extension. Any operation can throw this exception as result of external cancelling.
    /// Operations can also use <see cref="ExternalRepositoryServices.CheckCanceled"/> to automatically check cancel status of their optional
    /// <see cref="System.Threading.CancellationToken"/> parameter and throw this exception.
    /// </summary>
    [Serializable]
    public class CancelledException : ConnectorException
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public CancelledException()
            : base(ErrorType.Canceled)
        {
        }

        /// <summary>
        /// Create with inner exception.
        /// </summary>
        /// <param name="innerException"></param>
        public CancelledException(Exception innerException) : base(ErrorType.Canceled, "", innerException)
        {
        }

        /// <summary>
        /// Create with message.
        /// </summary>
        /// <param name="message"></param>
        public CancelledException(string message)
            : base(ErrorType.Canceled, message)
        {
        }

        /// <summary>
        /// Create with message and inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public CancelledException(string message, Exception innerException)
            : base(ErrorType.Canceled, message, innerException)
        {
        }

        /// <summary>
        /// The Canceled type and its code come back through base deserialization.
        /// </summary>
        protected CancelledException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Indicates that object is flagged invisible. Extensions should never throw this exception because it is used to manipulate
    /// object's visibility.
    /// </summary>
    [Serializable]
    public class InvisibleException : ConnectorException
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public InvisibleException()
            : base(ErrorType.Invisible)
        {
        }
        
        /// <summary>
        /// Create with inner exception.
        /// </summary>
        /// <param name="innerException"></param>
        public InvisibleException(Exception innerException) : base(ErrorType.Invisible, "", innerException)
        {
        }
        
        /// <summary>
        /// Create with message.
        /// </summary>
        /// <param name="message"></param>
        public InvisibleException(string message)
            : base(ErrorType.Invisible, message)
        {
        }
        
        /// <summary>
        /// Create with message and inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public InvisibleException(string message, Exception innerException)
            : base(ErrorType.Invisible, message, innerException)
        {
        }

        /// <summary>
        /// The HResult for Invisible is restored from the serialized base data.
        /// </summary>
        protected InvisibleException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Indicates that operation is not allowed in the current authentication context.
    /// </summary>
    [Serializable]
    public class AccessDeniedException : ConnectorException
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public AccessDeniedException()
            : base(ErrorType.Unauthorized)
        {
        }

        /// <summary>
        /// Create with inner exception.
        /// </summary>
        /// <param name="innerException"></param>
        public AccessDeniedException(Exception innerException) : base(ErrorType.Unauthorized, "", innerException)
        {
        }

        /// <summary>
        /// Create with message.
        /// </summary>
        /// <param name="message"></param>
        public AccessDeniedException(string message)
            : base(ErrorType.Unauthorized, message)
        {
        }

        /// <summary>
        /// Create with message and inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public AccessDeniedException(string message, Exception innerException)
            : base(ErrorType.Unauthorized, message, innerException)
        {
        }

        protected AccessDeniedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Indicates that object doesn't exist or is inaccessible.
    /// </summary>
    [Serializable]
    public class NotFoundException : ConnectorException
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public NotFoundException()
            : base(ErrorType.NotFound)
        {
        }

        /// <summary>
        /// Create with inner exception.
        /// </summary>
        /// <param name="innerException"></param>
        public NotFoundException(Exception innerException) : base(ErrorType.NotFound, "", innerException)
        {
        }

        /// <summary>
        /// Create with message.
        /// </summary>
        /// <param name="message"></param>
        public NotFoundException(string message)
            : base(ErrorType.NotFound, message)
        {
        }

        /// <summary>
        /// Create with message and inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public NotFoundException(string message, Exception innerException)
            : base(ErrorType.NotFound, message, innerException)
        {
        }

        protected NotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Represents errors coming from the repository connector. They contain an error type which
    /// helps M-Files server app to determine how the exception should be handled and how it
    /// should be presented to the end user.
    /// </summary>
    [Serializable]
    public class ConnectorException : CyviRelException
    {
        /// <summary>
        /// The error type, used to categorize exceptions.
        /// </summary>
        public ErrorType ErrorType { get; private set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ConnectorException()
        {
            // Every constructor ends in SetErrorTypeAndHResult, so ErrorType and HResult are
            // always set together.
            SetErrorTypeAndHResult(ErrorType.Generic) ;
        }

        /// <summary>
        /// Create with given type.
        /// </summary>
        /// <param name="et"></param>
        public ConnectorException(ErrorType et)
        {
            SetErrorTypeAndHResult(et) ;
        }

        /// <summary>
        /// Create with message.
        /// </summary>
        /// <param name="message"></param>
        public ConnectorException(string message)
            : base(message)
        {
            SetErrorTypeAndHResult(ErrorType.Generic);
        }

        /// <summary>
        /// Create with message and type.
        /// </summary>
        /// <param name="et"></param>
        /// <param name="message"></param>
        public ConnectorException(ErrorType et, string message)
            : base(message)
        {
            SetErrorTypeAndHResult(et);
        }

        /// <summary>
        /// Create with message and inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public ConnectorException(string message, Exception innerException)
            : base(message, innerException)
        {
            SetErrorTypeAndHResult(ErrorType.Generic);
        }

        /// <summary>
        /// Create with type, message and inner exception.
        /// </summary>
        /// <param name="et"></param>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public ConnectorException(ErrorType et, string message, Exception innerException)
            : base(message, innerException)
        {
            SetErrorTypeAndHResult(et);
        }

        protected ConnectorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // "errorType" must match the key written in GetObjectData; the HResult is restored by
            // the base class.
            this.ErrorType = (ErrorType)info.GetValue("errorType", typeof(ErrorType));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The type is passed explicitly so the enum round-trips with the same type it is read
            // back as.
            info.AddValue("errorType", ErrorType, typeof(ErrorType));
        }

        /// <summary>
        /// Each error kind maps to one code: NotFound 11, Unauthorized 2020, AuthenticationFailed
        /// 2393, Canceled 2041, Invisible 6; every other kind gets the generic code.
        /// </summary>
        private void SetErrorTypeAndHResult(ErrorType et)
        {
            this.ErrorType = et ;
            switch ( this.ErrorType )
            {
                case ErrorType.NotFound :
                    HResult = CyviRelException.GetCyviRelErrorCode( 11u) ;
                    break ;
                case ErrorType.Unauthorized :
                    HResult = CyviRelException.GetCyviRelErrorCode( 2020u ) ;
                    break ;
                case ErrorType.AuthenticationFailed :
                    HResult = CyviRelException.GetCyviRelErrorCode ( 2393u ) ;
                    break ;
                case ErrorType.Canceled :
                    HResult = CyviRelException.GetCyviRelErrorCode ( 2041u ) ;
                    break ;
                case ErrorType.Invisible :
                    HResult = CyviRelException.GetCyviRelErrorCode ( 6u ) ;
                    break ;
                case ErrorType.Generic :
                    HResult = CyviRelException.GetCyviRelErrorCodeGeneric() ;
                    break ;
                // Network gets no code of its own and shares the generic code.
                case ErrorType.Network :
                    HResult = CyviRelException.GetCyviRelErrorCodeGeneric() ;
                    break ;

                // Any enum value not listed here also falls back to the generic code.
                default :
                    HResult = CyviRelException.GetCyviRelErrorCodeGeneric() ;
                    break ;
            }
        }
    }
}
