/*
 * Carries a MailSourceError kind with the message, maps it to an HResult through errorMap, and
 * writes a log entry whenever it is built with a message. The constructors that take an inner
 * exception append the messages of the whole inner chain to their own, so wrapping code can pass
 * an empty message and still report the cause. ErrorType survives serialization under the
 * errorType key.
 */
using CyviRel.Extensibility.Common.Exceptions;
using CyviRel.Native;
using LoggingHelper = CyviRel.Native.LoggingHelper;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ExternalMailSources
{
    [Serializable]
    public class MailSourceException : CyviRel.Extensibility.Common.Exceptions.CyviRelException
    {
        /// <summary>
        /// The private setter means the kind is fixed by the constructor or read back during
        /// deserialization.
        /// </summary>
        public MailSourceError ErrorType {get; private set;}

        /// <summary>
        /// The parameterless and error-only constructors set the kind and HResult but write no log
        /// entry.
        /// </summary>
        public MailSourceException()
        {
            this.SetErrorTypeAndHResult(MailSourceError.Generic);
        }

        public MailSourceException(MailSourceError error)
        {
            this.SetErrorTypeAndHResult(error);
        }

        public MailSourceException(string message) : base(message)
        {
            this.SetErrorTypeAndHResult(MailSourceError.Generic);
            this.LogError(MailSourceError.Generic, message);
        }

        public MailSourceException(MailSourceError error, string message) : base(message)
        {
            this.SetErrorTypeAndHResult(error);
            this.LogError(error, message);
        }

        /// <summary>
        /// The message is the given text, a space, then each inner message followed by a space;
        /// e.g. an empty message with inner "Timeout", whose own inner is "Socket closed", gives "
        /// Timeout Socket closed ".
        /// </summary>
        public MailSourceException(string message, Exception originalException) : base($"{message} { BuildMessage(originalException)}")
        {
            this.SetErrorTypeAndHResult(MailSourceError.Generic);
            this.LogError(MailSourceError.Generic, message, originalException);
        }

        public MailSourceException(MailSourceError error, string message, Exception originalException) : base($"{message} { BuildMessage(originalException)}")
        {
            this.SetErrorTypeAndHResult(error);
            this.LogError(error, message, originalException);
        }

        /// <summary>
        /// Reads the kind that GetObjectData stored; the key must match the one used there.
        /// </summary>
        protected MailSourceException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            this.ErrorType = (MailSourceError)info.GetValue("errorType", typeof(MailSourceError));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("errorType", this.ErrorType, typeof(MailSourceError));
        }

        public override string ToString()
        {
            // Formatting is left to the shared helper, which is given the full type name of each
            // exception.
            return CyviRel.Extensibility.Common.Exceptions.ExceptionHelper.ToString(this, GetExceptionTypeName);
        }

        static string GetExceptionTypeName(System.Exception ex)
        {
            return ex.GetType().FullName;
        }

        private void SetErrorTypeAndHResult(MailSourceError error)
        {
            ErrorType = error;
            // A mapped kind gets its specific code; zero and any unmapped kind both fall back to
            // the generic code.
            if(errorMap.ContainsKey(error))
            {
                this.HResult = CyviRelException.GetCyviRelErrorCode(errorMap[error]);
            }
            else if(error == 0)
            {
                HResult = CyviRelException.GetCyviRelErrorCodeGeneric();
            }
            else
            {
                this.HResult = CyviRelException.GetCyviRelErrorCodeGeneric();
            }
        }

        /// <summary>
        /// Writes at the Default (error) verbosity; with an inner exception its full ToString, stack included,
        /// goes into the log.
        /// </summary>
        private void LogError(MailSourceError error, string message, Exception innerException = null)
        {
            string innerErrorMsg;

            if(innerException != null)
            {
                innerErrorMsg = $"<Error> <Type = {error.ToString()}> {message} \n<Inner error stack = \n{innerException.ToString()}>";
                Components.ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.Default, innerErrorMsg);
            }
            else
            {
                string errorMsg = $"<Error> <Type = {error.ToString()}> {message}";
                Components.ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.Default, errorMsg);
            }
        }

        private static string BuildMessage(Exception ex)
        {
            if (ex != null)
            {
                // The recursion stops at a null inner exception, which adds nothing.
                return ex.Message + " " + BuildMessage(ex.InnerException);
            }
            return "";
        }

        /// <summary>
        /// Maps each error kind to the number passed to GetCyviRelErrorCode; adding a
        /// MailSourceError value without an entry here falls back to the generic code.
        /// </summary>
        private static Dictionary<MailSourceError, uint> errorMap = new Dictionary<MailSourceError, uint>()
        {
            { MailSourceError.Generic, 348 },
            { MailSourceError.UnsupportedOauth2Service, 349 },
            { MailSourceError.UnsupportedAuthenticationType, 350 },
            { MailSourceError.InvalidAccessToken, 351 },
            { MailSourceError.UnsupportedOauth2Type, 352 },
            { MailSourceError.UnsupportedProtocolForMailSource, 353 },
            { MailSourceError.AuthenticationFailed, 354 },
            { MailSourceError.AuthenticationTimeout, 355 },
            { MailSourceError.JsonSerialization, 356 },
            { MailSourceError.JsonDeserialization, 357 },
            { MailSourceError.TokenCacheSerialization, 358 },
            { MailSourceError.TokenCacheDeserialization, 359 },
            { MailSourceError.TokenCacheEmpty, 360 },
            { MailSourceError.NoSession, 361 },
            { MailSourceError.OpenSession, 362 },
            { MailSourceError.CloseSession, 363 },
            { MailSourceError.SelectFolder, 364 },
            { MailSourceError.ListFolders, 365 },
            { MailSourceError.GetMessageUIDs, 366 },
            { MailSourceError.DownloadMessage, 367 },
            { MailSourceError.IsLoggedIn, 368 },
            { MailSourceError.DeleteMessage, 369 },
            { MailSourceError.UploadMessage, 370 },
            { MailSourceError.RemoveAttachments, 371 },
            { MailSourceError.CreateModule, 372 },
            { MailSourceError.Logging, 373 }
        };
    }
}
