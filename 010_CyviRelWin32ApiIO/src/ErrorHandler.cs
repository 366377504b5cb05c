using System;
using System.IO;

namespace CyviRel.Win32Api
{
    /// <summary>
    /// Turns a system error code into the exception System.IO would throw for it.
    /// </summary>
    public static class ErrorHandler
    {
        public static Exception GetWinIOError(int errorCode, string path)
        {
            switch (errorCode)
            {
                case SystemErrorCodes.ERROR_FILE_NOT_FOUND:
                    // The messages follow the wording System.IO uses for the same errors.
                    return new FileNotFoundException(string.Format("Could not find file '{0}'.", path), path);
                case SystemErrorCodes.ERROR_PATH_NOT_FOUND:
                    return new DirectoryNotFoundException(string.Format("Could not find a part of the path '{0}'.", path));
                case SystemErrorCodes.ERROR_ACCESS_DENIED:
                    return new UnauthorizedAccessException(string.Format("Access to the path '{0}' is denied.", path));
                case SystemErrorCodes.ERROR_FILENAME_EXCED_RANGE:
                    return new PathTooLongException(string.Format("The path '{0}' is too long.", path));
                case SystemErrorCodes.ERROR_FILE_EXISTS:
                // Both "exists" codes give the same exception.
                case SystemErrorCodes.ERROR_ALREADY_EXISTS:
                    // The HRESULT carries the error code, so catching code can still tell the
                    // cause.
                    return new IOException(string.Format("The file '{0}' already exists.", path), SystemErrorCodes.MakeHRFromErrorCode(errorCode));
                default:
                    // Any other code becomes a plain IOException that keeps the code in its
                    // message and HRESULT.
                    return new IOException(string.Format("Error {0} on the path '{1}'.", errorCode, path), SystemErrorCodes.MakeHRFromErrorCode(errorCode));
            }
        }
    }
}
