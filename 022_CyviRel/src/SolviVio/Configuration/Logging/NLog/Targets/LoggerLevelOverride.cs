using SolviVio.Configuration.Logging.ExtensionMethods;

namespace SolviVio.Configuration.Logging.NLog.Targets
{
    /// <summary>
    /// Contains the level override details for a logger pattern.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    [PreviewableTextEditor( NameMember = nameof( LoggerPattern ),
        PreviewTemplate = "{0}",
        PreviewSources = new[] { "._children{ .key == '" + nameof( MinimumLogLevel ) + "' }" },
        PreviewUnsetTexts = new[] { "" },
        PreviewValueFormats = new[] { "{0}" } )]
    public class LoggerLevelOverride
    {
        /// <summary>
        /// Gets or sets the pattern to use to select loggers to override.
        /// </summary>
        [System.Runtime.Serialization.DataMember( Order = 1 )]
        [JsonConfEditor(
            Label = "$$" + nameof( Resources.ConfigurationText.NLog_LoggerLevelOverride_LoggerName_Label ),
            HelpText = "$$" + nameof( Resources.ConfigurationText.NLog_LoggerLevelOverride_LoggerName_HelpText ),
            IsRequired = true
        )]
        [Security( ChangeBy = SecurityAttribute.UserLevel.SystemAdmin, ViewBy = SecurityAttribute.UserLevel.SystemAdmin )]
        public string LoggerPattern { get; set; }

        /// <summary>
        /// Gets or sets the minimum log level for loggers matching the pattern.
        /// </summary>
        [System.Runtime.Serialization.DataMember( Order = 2 )]
        [JsonConfEditor(
            Label = "$$" + nameof( Resources.ConfigurationText.NLog_LoggerLevelOverride_MinimumLogLevel_Label ),
            HelpText = "$$" + nameof( Resources.ConfigurationText.NLog_LoggerLevelOverride_MinimumLogLevel_HelpText ),
            DefaultValue = LogLevel.Warn
        )]
        [Security( ChangeBy = SecurityAttribute.UserLevel.SystemAdmin, ViewBy = SecurityAttribute.UserLevel.SystemAdmin )]
        public LogLevel MinimumLogLevel { get; set; } = LogLevel.Warn;
    }
}
