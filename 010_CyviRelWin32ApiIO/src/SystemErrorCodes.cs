namespace CyviRel.Win32Api
{
    /// <summary>
    /// System error codes the file calls report, and their HRESULT form.
    /// </summary>
    public static class SystemErrorCodes
    {
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int ERROR_PATH_NOT_FOUND = 3;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_BAD_NETPATH = 53;
        public const int ERROR_FILE_EXISTS = 80;
        public const int ERROR_BAD_NET_NAME = 67;
        public const int ERROR_FILENAME_EXCED_RANGE = 206;
        public const int ERROR_ALREADY_EXISTS = 183;

        /// <summary>
        /// True for the codes that mean the entry or a folder on its path is missing.
        /// </summary>
        public static bool IsNotFound(int errorCode)
        {
            return errorCode == ERROR_FILE_NOT_FOUND || errorCode == ERROR_PATH_NOT_FOUND
                || errorCode == ERROR_BAD_NETPATH || errorCode == ERROR_BAD_NET_NAME;
        }

        /// <summary>
        /// HRESULT_FROM_WIN32: error 5 gives 0x80070005.
        /// </summary>
        public static int MakeHRFromErrorCode(int errorCode)
        {
            return unchecked((int)0x80070000 | (errorCode & 0xFFFF));
        }
    }
}
