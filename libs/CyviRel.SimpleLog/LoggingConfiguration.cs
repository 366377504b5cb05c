using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.SimpleLog
{
    /// <summary>An application's file log settings as the configuration editor shows them.</summary>
    [DataContract]
    [JsonConfEditor]
    public class LoggingConfiguration
    {
        [JsonConfEditor(Label = "Enabled", DefaultValue = false, IsRequired = true),
            Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin), DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [JsonConfEditor(Label = "Log File Path", HelpText = "Path to log file. If blank, a temporary file will be created and used."),
            Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin), DataMember(Name = "path")]
        public string Path { get; set; }

        [JsonConfEditor(Label = "Log Level", DefaultValue = VerbosityOptions.Info, HelpText = "Log level (\"Trace\" is most verbose; \"Error\" is least verbose)"),
            Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin), DataMember(Name = "level")]
        public VerbosityOptions Level { get; set; } = VerbosityOptions.Info;
    }
}
