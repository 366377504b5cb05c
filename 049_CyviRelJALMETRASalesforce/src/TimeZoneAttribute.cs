/*
 * Supplies the time-zone choices for a configuration value: the machine's local zone first, then
 * every zone the system reports, each with its ID as the value and its display name as the label.
 */
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;
using System;
using System.Collections.Generic;

namespace CyviRel.JALMETRA.Salesforce
{
    public class TimeZoneAttribute : Attribute, IStableValueOptionsProvider
    {
        public IEnumerable<ValueOption> GetOptions(IConfigurationRequestContext context)
        {
            yield return new ValueOption { Value = TimeZoneInfo.Local.Id, Label = TimeZoneInfo.Local.DisplayName };
            foreach(var tz in TimeZoneInfo.GetSystemTimeZones())
            {
                yield return new ValueOption { Value = tz.Id, Label = tz.DisplayName };
            }
        }
    }

}
