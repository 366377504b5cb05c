/*
 * Holds the schedule settings that decide when a migration starts, stored through data-contract
 * serialization and edited in the configuration editor. A migration runs either every day or once
 * a week on a chosen day, at one start time of day.
 */
using SolviVio;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
using SolviVio.Configuration;
using MFilesAPI;

namespace CyviRel.ExternalConnectors.SmartMigration.Configuration
{
	/// <summary>
	/// A class defining the triggering settings for migrations.
	/// </summary>
	[DataContract]
	[JsonConfEditor]
	public class MigrationTrigger
    {
        /// <summary>
        /// The stored key is "trigDaily", not the property name. The day-of-week field's ShowWhen
        /// expression matches on that key, so renaming it would stop that field from appearing.
        /// </summary>
        [DataMember(Name = "trigDaily")]
        [JsonConfEditor(
            Label = "Daily Migration",
            HelpText = "Specifies whether the migration is done once a day or once a week. When this is set to \"No\", you can select a day of the week on which to start the migration",
            DefaultValue = true
        )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public bool TriggerEveryDay { get; set; } = true;

        /// <summary>
        /// The editor shows this only when trigDaily is false. It is still stored when daily runs
        /// are on, and it defaults to Monday.
        /// </summary>
        [DataMember]
        [JsonConfEditor(
            Label = "Day of Week",
            ShowWhen = ".parent._children{ .key == 'trigDaily' && .value == false}",
            HelpText = "The day of the week on which to start the migration."
        )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public DayOfWeek TriggerDayOfWeek { get; set; } = DayOfWeek.Monday;

        /// <summary>
        /// TimeSpan.Zero matches the editor default "00:00:00", which is midnight.
        /// </summary>
        [DataMember]
        [JsonConfEditor(
            TypeEditor = "time",
            Label = "Start Time",
            HelpText = "The time of the day at which to start the migration.",
            DefaultValue = "00:00:00"
        )]
        public TimeSpan TriggerTimeOfDay { get; set; } = TimeSpan.Zero;
	}
}
