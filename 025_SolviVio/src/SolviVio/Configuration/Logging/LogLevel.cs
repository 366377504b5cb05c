using SolviVio.Configuration.Resources;
using Newtonsoft.Json;

namespace SolviVio.Configuration.Logging
{
    /// <summary>
    /// Represents the log level to use for log messages created internally by the VAF.
    /// </summary>
    [UsesVafConfigurationResourceManager]
    public enum LogLevel
    {
        /// <summary>
        /// Trace level.
        /// </summary>
        [JsonConfEditor(
            Label = "$$VafConfiguration_LogLevelEnum_Trace_Label",
            HelpText = "$$VafConfiguration_LogLevelEnum_Trace_HelpText"
        )]
        Trace,

        /// <summary>
        /// Debug level.
        /// </summary>
        [JsonConfEditor(
            Label = "$$VafConfiguration_LogLevelEnum_Debug_Label",
            HelpText = "$$VafConfiguration_LogLevelEnum_Debug_HelpText"
        )]
        Debug,

        /// <summary>
        /// Info level.
        /// </summary>
        [JsonConfEditor(
            Label = "$$VafConfiguration_LogLevelEnum_Info_Label",
            HelpText = "$$VafConfiguration_LogLevelEnum_Info_HelpText"
        )]
        Info,

        /// <summary>
        /// Warn level.
        /// </summary>
        [JsonConfEditor(
            Label = "$$VafConfiguration_LogLevelEnum_Warn_Label",
            HelpText = "$$VafConfiguration_LogLevelEnum_Warn_HelpText"
        )]
        Warn,

        /// <summary>
        /// Error level.
        /// </summary>
        [JsonConfEditor(
            Label = "$$VafConfiguration_LogLevelEnum_Error_Label",
            HelpText = "$$VafConfiguration_LogLevelEnum_Error_HelpText"
        )]
        Error,

        /// <summary>
        /// Fatal level.
        /// </summary>
        [JsonConfEditor(
            Label = "$$VafConfiguration_LogLevelEnum_Fatal_Label",
            HelpText = "$$VafConfiguration_LogLevelEnum_Fatal_HelpText"
        )]
        Fatal,

        /// <summary>
        /// No logging.
        /// </summary>
        [JsonConfEditor(
            Label = "$$VafConfiguration_LogLevelEnum_Off_Label",
            HelpText = "$$VafConfiguration_LogLevelEnum_Off_HelpText"
        )]
        Off
    }
}
