/*
 * Defines the message categories and verbosity levels that LogWriter.Write casts to uint and
 * passes to the native log writer for filtering.
 */
namespace CyviRel.Native.LoggingHelper
{
    /// <summary>
    /// Category of the logging message to send.
    /// </summary>
    [System.Flags]
    public enum MessageCategory : uint
    {
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
        /// <summary>
        /// Each category is a single distinct bit, so categories combine with bitwise OR into one
        /// mask, and a new member must take an unused bit.
        /// </summary>
        UserGroupRefresh = 0b_0000_0000_0000_0000_0000_0001,
        LicenseManagement = 0b_0000_0000_0000_0000_0000_0010,
        ExternalFileMonitor = 0b_0000_0000_0000_0000_0000_0100,
        BackgroundOperations = 0b_0000_0000_0000_0000_0000_1000,
        Generic = 0b_0000_0000_0000_0000_0001_0000,
        MultiServerMode = 0b_0000_0000_0000_0000_0010_0000,
        Search = 0b_0000_0000_0000_0000_0100_0000,
        MaintenanceOperations = 0b_0000_0000_0000_0000_1000_0000,
        ThoroughOptimization = 0b_0000_0000_0000_0001_0000_0000,
        ScheduledJobs = 0b_0000_0000_0000_0010_0000_0000,
        LoginAccountOperations = 0b_0000_0000_0000_0100_0000_0000,
        NamedValueStorage = 0b_0000_0000_0000_1000_0000_0000,
        QuickOptimization = 0b_0000_0000_0001_0000_0000_0000,
        DocumentOperations = 0b_0000_0000_0010_0000_0000_0000,
        ApplicationTaskQueue = 0b_0000_0000_0100_0000_0000_0000,
        FileOperation = 0b_0000_0000_1000_0000_0000_0000,
        /// <summary>
        /// Grpc and GrpcDebug are separate bits, so enabling one does not imply the other.
        /// </summary>
        Grpc = 0b_0000_0001_0000_0000_0000_0000,
        Authentication = 0b_0000_0010_0000_0000_0000_0000,
        GrpcDebug = 0b_0000_0100_0000_0000_0000_0000,
        Replication = 0b_0000_1000_0000_0000_0000_0000,
        OneDb = 0b_0001_0000_0000_0000_0000_0000,
        ViewOperations = 0b_0010_0000_0000_0000_0000_0000,
        ClientRequest = 0b_0100_0000_0000_0000_0000_0000,
        ExternalMailSource = 0b_1000_0000_0000_0000_0000_0000,

        /// <summary>
        /// From here the values are written in hex but keep one bit per member, with 0x0100_0000
        /// being the bit right after ExternalMailSource.
        /// </summary>
        DatabaseOperations = 0x0100_0000, // 24-bit #
        NotificationGenerator = 0x0200_0000, // 25-bit #
        Analytics = 0x0400_0000 // 26-bit #
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member

    }

    /// <summary>
    /// Message category specific verbosity level.
    /// </summary>
    public enum VerbosityLevel : uint
    {
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
        /// <summary>
        /// Unlike MessageCategory these are not flags but plain uint levels in increasing order, so
        /// if the native side reports a number between them, the cast in LogWriter.VerbosityLevel
        /// yields an unnamed value.
        /// </summary>
        Default = 0,
        Details = 0x0000_0001,
        Higher = 0x0000_0002,
        SensitiveData = 0x0000_0064,
        VeryHigh = 0x0000_006E,
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
    }
}
