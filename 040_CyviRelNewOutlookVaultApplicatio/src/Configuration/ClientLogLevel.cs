/*
 * Lists the client log levels from Debug through Off, and the configuration editor shows each one
 * under its upper-case label.
 */
using SolviVio.Configuration;

namespace CyviRel.NewOutlook.VaultApplication.Configuration
{
    public enum ClientLogLevel
    {
        [JsonConfEditor(Label = "DEBUG")]
        Debug,
        [JsonConfEditor(Label = "INFO")]
        Info,
        [JsonConfEditor(Label = "WARN")]
        Warn,
        [JsonConfEditor(Label = "ERROR")]
        Error,
        [JsonConfEditor(Label = "OFF")]
        Off
    }
}
