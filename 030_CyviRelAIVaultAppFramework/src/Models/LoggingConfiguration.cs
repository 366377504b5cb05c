/*
 * Serializable settings for an enabled flag, a log file path and a log level, with editor labels
 * and admin-only change rights, and value equality over these three fields.
 */
using System;
using System.Runtime.Serialization;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;

namespace CyviRel.AIVaultAppFramework.Models
{
    [Serializable]
    [DataContract()]
    [JsonConfEditor()]
    public class LoggingConfiguration
    {
        [JsonConfEditor(Label = "Enabled", DefaultValue = false, IsRequired = true),
            Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin), DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [JsonConfEditor(Label = "Log File Path", HelpText = "Path to log file. If blank, a temporary file will be created and used."),
            Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin), DataMember(Name = "path")]
        public string Path { get; set; }

        [JsonConfEditor(Label = "Log Level", DefaultValue = LogLevel.Debug, HelpText = "Log level (\"Trace\" is most verbose; \"Error\" is least verbose)"),
            Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin), DataMember(Name = "level")]
        public LogLevel Level { get; set; } = LogLevel.Debug;

        /// <summary>
        /// Two configurations are equal when all three fields match; null or any other type gives
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as LoggingConfiguration;
            return other != null &&
                   Enabled == other.Enabled &&
                   Path == other.Path &&
                   Level == other.Level;
        }

        /// <summary>
        /// Combines the same three fields as Equals, so equal configurations hash alike; a null
        /// path contributes zero.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 319373409;
            // Each step multiplies the running hash before adding the next field's hash, so field
            // order affects the result.
            hashCode = hashCode * -1521134295 + Enabled.GetHashCode();
            hashCode = hashCode * -1521134295 + (Path?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + Level.GetHashCode();
            return hashCode;
        }
    }
}
