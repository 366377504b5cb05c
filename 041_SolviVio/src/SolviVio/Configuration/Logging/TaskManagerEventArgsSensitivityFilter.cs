/*
 * Turns task manager event args into one log line of space-separated "Label:value" entries.
 * FilterValueForLogging handles null and passes the rest to GetEventDataString. That method
 * collects entries through IncludeData for single values and IncludeListData for collections.
 * IncludeListData ends in IncludeData, so blank values are dropped in one place.
 */
namespace SolviVio.Configuration.Logging
{
    using SolviVio.AppTasks;
    using SolviVio.Configuration.Logging.SensitivityFilters;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Sensitivity filter for the <see cref="TaskManagerEventArgs"/>.
    /// </summary>
    public class TaskManagerEventArgsSensitivityFilter
        : LogSensitivityFilterBase<TaskManagerEventArgs>
    {

        /// <inheritdoc/>
        public override string FilterValueForLogging(TaskManagerEventArgs eventArgs,
            LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
        {
            if (eventArgs == null)
            {
                // A null argument gives this fixed placeholder instead of throwing.
                return "<null TaskManagerEventArgs>";
            }

            return this.GetEventDataString(eventArgs);
        }

        /// <summary>
        /// Function to filter event args.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        protected virtual string GetEventDataString(TaskManagerEventArgs args)
        {
            // The order of the calls below sets the order of entries in the output, e.g.
            // "Queues:a,b TaskType:Send Result:Ok".
            var data = new List<string>();

            // Process queues.
            this.IncludeListData(data, args.Queues,
                s => s, "Queue", "Queues");

            // Task type.
            this.IncludeData(data, args.TaskType, "TaskType");

            // Process tasks.
            this.IncludeListData(data, args.Tasks,
                t => t.TaskID, "Task", "Tasks");

            // Process broadcasts.
            this.IncludeListData(data, args.Broadcasts,
                b => b.BroadcastMessageID, "Broadcast", "Broadcasts");

            // ResultCode.
            this.IncludeData(data, $"{args.JobResult}", "Result");

            // Transactional
            this.IncludeData(data, args.Transactional?.ToString(), "Transactional");

            // Verify ids.
            this.IncludeListData(data, args.Ids,
                s => s, "ID", "IDs");

            return string.Join(" ", data);
        }

        /// <summary>
        /// Include in a list of string data.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="value"></param>
        /// <param name="label"></param>
        protected virtual void IncludeData(List<string> data, string value, string label)
        {
            // Null, empty or whitespace values add no entry, so absent fields vanish instead of
            // logging a bare "Label:".
            if (!string.IsNullOrWhiteSpace(value))
            {
                data.Add(label + ":" + value);
            }
        }

        protected virtual void IncludeListData<T>(List<string> data, IEnumerable<T> list,
            Func<T, string> callback,
            string label,
            string labelPlural = null)
        {
            // A null or empty collection adds nothing.
            if (list == default || !list.Any())
            {
                return;
            }

            var labelText = label;
            // The guard above leaves at least one item, so a supplied plural label is always used.
            // For example, a single task "7" logs as "Tasks:7".
            if(!string.IsNullOrEmpty(labelPlural) && list.Count() > 0)
            {
                labelText = labelPlural;
            }

            // Each item is mapped to text by the callback and joined with commas. Together with
            // Any and Count, this enumerates the sequence up to three times.
            var value = string.Join(",", list
                .Select(callback));

            this.IncludeData(data, value, labelText);
        }

    }
}
