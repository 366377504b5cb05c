using System;
using System.ComponentModel;
using SolviVio.Configuration.Resources;
using Newtonsoft.Json;

namespace SolviVio.Configuration.Logging
{
    /// <summary>
    /// Defines the kinds of messages to log.
    /// </summary>
    [UsesVafConfigurationResourceManager]
    public enum LogSensitivity
    {
        /// <summary>
        /// Selects only logging the most critical messages.
        /// </summary>
        [JsonConfEditor(
            Label = "$$VafConfiguration_LogSensitivityEnum_MaximumSensitivity_Label",
            HelpText = "$$VafConfiguration_LogSensitivityEnum_MaximumSensitivity_HelpText"
        )]
        Maximum = 0,

        /// <summary>
        /// Selects only logging the least critical messages. Common when debugging.
        /// </summary>
        [JsonConfEditor(
            Label = "$$VafConfiguration_LogSensitivityEnum_MinimumSensitivity_Label",
            HelpText = "$$VafConfiguration_LogSensitivityEnum_MinimumSensitivity_HelpText"
        )]
        Minimum = 1,

        /// <summary>
        /// Uses custom configuration settings.
        /// </summary>
        [JsonConfEditor(
            Label = "$$VafConfiguration_LogSensitivityEnum_Custom_Label",
            HelpText = "$$VafConfiguration_LogSensitivityEnum_Custom_HelpText"
        )]
        Custom = 2,

        /// <summary>
        /// Selects only logging the most critical messages.
        /// </summary>
        [JsonConfEditor(Hidden = true)]
        [Obsolete("Use Maximum.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        MaximumSensitivity = 0,

        /// <summary>
        /// Selects only logging the least critical messages. Common when debugging.
        /// </summary>
        [JsonConfEditor(Hidden = true)]
        [Obsolete("Use Minimum.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        MinimumSensitivity = 1
    }
}
