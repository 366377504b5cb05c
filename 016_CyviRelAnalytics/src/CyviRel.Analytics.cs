using System.Runtime.InteropServices;

namespace CyviRel.Analytics
{
    /// <summary>
    /// Telemetry message channel selection.
    /// </summary>
    [ComVisible(true), Guid("676A365E-9D37-5110-B4B0-A1EF33AA6012")]
    public enum TelemetryChannelMode : uint
    {
        /// <summary>
        /// Undefined channel mode.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Automatically assigned server mode.
        /// </summary>
        ServerMode = 1,

        /// <summary>
        /// Reserved for future.
        /// </summary>
        InMemory = 2,

        /// <summary>
        /// Not supported.
        /// </summary>
        NotSupported = 3
    };

    /// <summary>
    /// Controls the debug file generation. By default, this is disabled. If enabled, a log file is created in the user's temp folder.
    /// </summary>
    [ComVisible(true), Guid("3D1B897E-5DE9-50F2-9C70-7CA7EF0BEB8A")]
    public enum DebugLogMode : uint
    {
        /// <summary>
        /// Log file creation off.
        /// </summary>
        Off = 0,

        /// <summary>
        /// Log to debug log file in user's temp folder.
        /// </summary>
        LogToTempFile = 1
    };

    /// <summary>
    /// Turns identifiers into salted, truncated hex codes before they are sent. Each method uses
    /// its own salt pair, so codes from different methods cannot be matched to each other.
    /// </summary>
    public interface IHasher
    {
        /// <summary>
        /// Returns a 20-character lowercase hex code for the user id, or an empty string if hashing
        /// fails.
        /// </summary>
        string GetUserIdHashCodeString(string vaultUserId);

        /// <summary>
        /// Returns a 20-character code for the Windows user name. Input is hashed as given, so
        /// names differing only in case give different codes.
        /// </summary>
        string GetWindowsUserHashCodeString(string windowsUserName);

        /// <summary>
        /// Returns a 32-character code for an object id, or an empty string if hashing fails.
        /// </summary>
        string GetObjectIdHashCodeString(string objectId);

        /// <summary>
        /// Returns the full 64-character digest for any property value, with its own salt pair so
        /// it never matches the category-specific codes.
        /// </summary>
        string GetGenericHashCodeString(string propertyValue);

        /// <summary>
        /// Returns a 20-character code for the Windows domain name.
        /// </summary>
        string GetWindowsDomainHashCodeString(string windowsUserDomain);

        /// <summary>
        /// Returns a 32-character code for the login account user name. Its salts differ from the
        /// Windows user salts, so the same name gives different codes in the two categories.
        /// </summary>
        string GetLoginAccountUserNameHashCodeString(string loginAccountUserName);

        /// <summary>
        /// Returns a 32-character code for the login account domain, salted separately from the
        /// Windows domain.
        /// </summary>
        string GetLoginAccountUserDomainHashCodeString(string loginAccountUserDomain);

        /// <summary>
        /// Returns a 32-character code for the machine name, or an empty string if hashing fails.
        /// </summary>
        string GetMachineNameHashCodeString(string machineName);

        /// <summary>
        /// Returns a 64-character code for the global properties string. Because the whole string
        /// is hashed, any change in formatting or property order produces a different code.
        /// </summary>
        string GetGlobalPropertiesHashCodeString(string globalPorperties);
    }

    /// <summary>
    /// Telemetry functionality .
    /// </summary>
    [ComVisible(true), Guid("9D491085-CFB4-5411-BEF2-0AF3898D44B4")]
    public interface IAnalytics
    {
        /// <summary>
        /// Sets whether to flush the data immediately without waiting for a FIFO or Batch size to be reached.
        /// </summary>
        /// <param name="flushWhenLeaving">If true - queued messages will be sent out immediately.</param>
        void SetFlushWhenLeaving(bool flushWhenLeaving);

        /// <summary>
        /// Initializes the target environment which should send the telemetry data.
        /// </summary>
        /// <param name="telemetryChannelModeToUse">Use one of the telemetry channel modes available in telemetry enum definition. This can be either - Undefined, Server mode or In Memory mode.</param>
        /// <param name="debugLogMode">Use one of the debug log modes available in the debug enum definition. This can be either - Off or Log To Temp File.</param>
        /// <param name="enableDeveloperMode">Sets developer mode. If true telemetry messages are immediately sent and not stored in FIFO buffers for batched sending.</param>
        /// <param name="connectionString">Azure Application Insights resource's connection string.</param>
        /// <param name="productEdition">Product edition, such as Express, Pro, etc.</param>
        /// <param name="productVersion">Product version number.</param>
        /// <param name="jsonAdvancedConfig">JSON object for advanced configuration settings, such as LostConnectionPreventionInMin, FlushMode, FlushFifoTimeInMinutes, FlushFifoCount, KillDeadChannelSend, LostConnectionPreventionInMin or OutgoingQueueMaxSize.</param>
        /// <param name="jsonGlobalProperties">JSON object for global properties to be sent with every message. The format for these are generally JSON objects with the property names as the keys of the root object. Each property, however, can only be a string, which is a restriction of the telemetry system in this version. Example: {"Property":"Val1","Property2":"Test 1"}</param>
        void Initialize(TelemetryChannelMode telemetryChannelModeToUse,
                        DebugLogMode debugLogMode,
                        bool enableDeveloperMode,
                        string connectionString,
                        string productEdition,
                        string productVersion,
                        string jsonAdvancedConfig,
                        string jsonGlobalProperties);

        /// <summary>
        /// Connection established in any telemetry mode
        /// </summary>
        /// <returns>Returns true if the telemetry connection has been established.</returns>
        bool ConnectionEstablished();

        /// <summary>
        /// Tracks telemetry event with repeated count for long active actions - else single usage count.
        /// </summary>
        /// <param name="eventName">Event name.</param>
        /// <param name="eventCategory">User defined event category, used to group similar events.</param>
        /// <param name="activityId">Activity ID</param>
        void TrackEvent(string eventName, string eventCategory, string activityId);

        /// <summary>
        /// Tracks telemetry of custom event without actually knowing the execution time but with link to a repeated counter
        /// </summary>
        /// <param name="eventName">Event name.</param>
        /// <param name="eventCategory">User defined event category, used to group similar events.</param>
        /// <param name="activityId">Activity ID</param>
        void TrackCustomEvent(string eventName, string eventCategory, string activityId);

        /// <summary>
        /// Tracks telemetry of custom event with known execution time and link to a repeated counter.
        /// </summary>
        /// <param name="eventName">Event name.</param>
        /// <param name="eventCategory">User defined event category, used to group similar events.</param>
        /// <param name="eventDuration">Duration of event in milliseconds.</param>
        /// <param name="activityId">Activity ID</param>
        void TrackCustomEventWithDuration(string eventName, string eventCategory, long eventDuration, string activityId);

        /// <summary>
        /// Tracks telemetry of any custom event with known value (e.g. remaining quota, available space, etc.) and link to a repeated counter.
        /// </summary>
        /// <param name="eventName">Event name.</param>
        /// <param name="eventCategory">User defined event category, used to group similar events.</param>
        /// <param name="eventValue">Event value in any free user specified or system context.</param>
        /// <param name="activityId">Activity ID</param>
        void TrackCustomEventWithValue(string eventName, string eventCategory, double eventValue, string activityId);

        /// <summary>
        /// Tracks telemetry of any custom event with additional flexible properties (e.g. remaining quota, available space, etc.) and link to a repeated counter.
        /// </summary>
        /// <param name="eventName">Event name.</param>
        /// <param name="eventCategory">User defined event category, used to group similar events.</param>
        /// <param name="jsonToTrack">JSON-formatted event Event properties. The format for these are generally JSON objects with the property names as the keys of the root object. Each property, however, can only be a string, which is a restriction of the telemetry system in this version. Example: {"Property":"Val1","Property2":"Test 1"}.</param>
        void TrackCustomEventMetricsWithProperties(string eventName, string eventCategory, string jsonToTrack);

        /// <summary>
        /// Tracks telemetry of any custom performance metric with known value (constant name, optional user-defined type, e.g. CPU% usage).
        /// </summary>
        /// <param name="metricName">Metric name.</param>
        /// <param name="metricCategory">User defined metric category, used to group similar metrics.</param>
        /// <param name="metricValue">Metric value in any free user specified context.</param>
        /// <param name="vaultGuid">Vault GUID.</param>
        /// <param name="userId">User's Vault-specific id.</param>
        /// <param name="activityId">Activity ID</param>
        void TrackCustomMetric(string metricName, string metricCategory, double metricValue, string vaultGuid, string userId, string activityId);
    }
}
