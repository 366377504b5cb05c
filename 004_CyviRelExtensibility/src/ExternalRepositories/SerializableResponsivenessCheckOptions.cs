/*
 * Serializable form of ResponsivenessCheckOptions: the enabled flag, a timeout and a check period
 * in seconds, and an event log flag are stored in DataMember properties named after the base
 * members and returned by the overrides. The copy constructor copies all four from any
 * ResponsivenessCheckOptions.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class SerializableResponsivenessCheckOptions : ResponsivenessCheckOptions
    {
        [DataMember(Name = nameof(Enabled), EmitDefaultValue = false)]
        public bool EnabledData { get; set; }

        /// <summary>
        /// Both durations are uint seconds, so they cannot be negative; 0 is the default and is not
        /// written.
        /// </summary>
        [DataMember(Name = nameof(TimeoutInSeconds), EmitDefaultValue = false)]
        public uint TimeoutInSecondsData { get; set; }

        [DataMember(Name = nameof(CheckPeriodInSeconds), EmitDefaultValue = false)]
        public uint CheckPeriodInSecondsData { get; set; }

        [DataMember(Name = nameof(ReportErrorsToEventLog), EmitDefaultValue = false)]
        public bool ReportErrorsToEventLogData {get; set;}

        public override bool Enabled => EnabledData;

        public override uint TimeoutInSeconds => TimeoutInSecondsData;

        public override uint CheckPeriodInSeconds => CheckPeriodInSecondsData;

        public override bool ReportErrorsToEventLog => ReportErrorsToEventLogData;

        public SerializableResponsivenessCheckOptions()
        {
        }

        public SerializableResponsivenessCheckOptions(ResponsivenessCheckOptions local)
        {
            EnabledData = local.Enabled;
            TimeoutInSecondsData = local.TimeoutInSeconds;
            CheckPeriodInSecondsData = local.CheckPeriodInSeconds;
            ReportErrorsToEventLogData = local.ReportErrorsToEventLog;
        }
    }
}
