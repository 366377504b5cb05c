/*
 * Serializable form of LoggingOptions: the enabled flag, reporting level and sensitivity level sit
 * in DataMember properties named after the base members and are returned by the overrides. The
 * copy constructor copies all three values from any LoggingOptions.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class SerializableLoggingOptions : LoggingOptions
    {
        [DataMember(Name = nameof(Enabled), EmitDefaultValue = false)]
        public bool EnabledData { get; set; }

        /// <summary>
        /// Both levels are enums; whichever member has underlying value 0 counts as the default and
        /// is not emitted.
        /// </summary>
        [DataMember(Name = nameof(LoggingLevel), EmitDefaultValue = false)]
        public ErrorReportingLevel LoggingLevelData { get; set; }

        [DataMember(Name = nameof(SensitivityLevel), EmitDefaultValue = false)]
        public LoggingSensitivityLevel SensitivityLevelData { get; set; }

        public override bool Enabled => EnabledData;

        public override ErrorReportingLevel LoggingLevel => LoggingLevelData;

        public override LoggingSensitivityLevel SensitivityLevel => SensitivityLevelData;

        public SerializableLoggingOptions()
        {
        }

        public SerializableLoggingOptions(LoggingOptions local)
        {
            EnabledData = local.Enabled;
            LoggingLevelData = local.LoggingLevel;
            SensitivityLevelData = local.SensitivityLevel;
        }
    }
}
