/*
 * Keeps known error codes as constant strings in 0x-prefixed hexadecimal form, so they are matched
 * as text, not as numbers. Because they are const, their values are compiled into each assembly
 * that uses them, and a change only takes effect once those assemblies are rebuilt.
 */
namespace SolviVio.Common
{
    /// <summary>
    /// Known error codes.
    /// </summary>
    public static class MFErrorCodes
    {
        public const string VaultSeperatedFromRcw = "0x80131527";
        public const string NotFound1 = "0x8004000B";
        public const string NotFound2 = "0x800408A4";
        /// <summary>
        /// Some conditions have two codes, here and for NotFound and AccessDenied; a check for one
        /// of them has to test both values.
        /// </summary>
        public const string AlreadyExists = "0x80040031";
        public const string AlreadyExists2 = "0x80131500";
        public const string ObjectLocked = "0x80040041";
        public const string AccessDenied = "0x800407E4";
        public const string AccessDenied2 = "0x80070005";
        public const string InvalidSession = "0x8004001B";
        public const string RpcServerUnavailable = "0x800706BA";
        public const string RemoteProcedureCallFailed = "0x80040001";
        public const string AlreadyCheckedOut = "0x800400B1";
        public const string FileNotFound = "0x80070002";
        public const string InvalidArg = "0x80070057";
        public const string LockConflict = "0x800403F9";
    }
}
