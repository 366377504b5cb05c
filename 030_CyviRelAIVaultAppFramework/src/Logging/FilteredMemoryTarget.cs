using System;
using System.Collections.Generic;
using System.Linq;

using CyviRel.AIVaultAppFramework.Models;
using SolviVio.Configuration;

using NLog;
using NLog.Targets;

namespace CyviRel.AIVaultAppFramework.Logging
{
    /// <summary>
    /// Filtered Memory Target allows to setup log filtering for the <see cref="MemoryTarget"/>.
    /// </summary>
    [Target("FilteredMemory")]
    public class FilteredMemoryTarget : TargetWithLayoutHeaderAndFooter
    {
        private string filterString;

        /// <summary>
        /// Gets or sets the <see cref="FilteredMemoryTarget"/> FilterString value.
        /// The value which is used for filtering out the log messages which will be recorded in the <see cref="MemoryTarget"/>.
        /// </summary>
        public string FilterString
        {
            get => filterString;
            set
            {
                // Setting the same value again skips renaming and re-initialising, which would add
                // another header line.
                if (filterString == value) return;
                
                filterString = value;
                Name = $"Dashboard_{filterString}";
                this.InitializeTarget();
            }
        }

        /// <summary>
        /// Gets a <see cref="FilteredMemoryTarget"/> Logs value.
        /// </summary>
        public IEnumerable<string> Logs => this._logs;

        /// <summary>
        /// Oldest entries come first; GetDashboardLogs reverses them.
        /// </summary>
        private readonly List<string> _logs = new List<string>();

        /// <summary>
        /// Gets or sets a <see cref="FilteredMemoryTarget"/> MaxLogsCount value.
        /// </summary>
        public uint MaxLogsCount { get; set; } = 50;

        private readonly bool _removeFilterString;

        /// <summary>
        /// FilteredMemoryTarget constructor. Initializes the <see cref="FilterString"/> which is used for filtering out the logs. Initializes
        /// the remove filter string flag, which determines if the filter string should be removed from the log message.
        /// </summary>
        /// <param name="filterString"> Class of the logger. </param>
        /// <param name="removeFilterString"> Whether the filter string should be removed from the log message. </param>
        public FilteredMemoryTarget(string filterString, bool removeFilterString = true)
        {
            this.FilterString = filterString;
            _removeFilterString = removeFilterString;
        }

        /// <inheritdoc/>
        protected override void InitializeTarget()
        {
            base.InitializeTarget();
            if (Header != null)
                _logs.Add(RenderLogEvent(Header, LogEventInfo.CreateNullEvent()));
        }

        /// <inheritdoc/>
        protected override void CloseTarget()
        {
            if (Footer != null)
                _logs.Add(RenderLogEvent(Footer, LogEventInfo.CreateNullEvent()));
            base.CloseTarget();
        }

        /// <inheritdoc/>
        protected override void Write(LogEventInfo logEvent)
        {
            if (string.IsNullOrEmpty(FilterString) || !logEvent.Message.StartsWith(FilterString)) return;

            // Only the prefix the message begins with is removed.
            string log = Layout.Render(_removeFilterString ? logEvent.WithoutPrefix(FilterString) : logEvent);

            // A limit of 0 means unlimited. At the limit the oldest entry is dropped, e.g. with 50
            // stored the 51st write removes the first.
            if (MaxLogsCount > 0 && _logs.Count >= MaxLogsCount)
            {
                _logs.RemoveAt(0);
            }

            _logs.Add(log);
        }
        /// <summary>
        /// Gets the validation findings.
        /// </summary>
        /// <returns>List of <see cref="ValidationFinding"/></returns>
        public IEnumerable<ValidationFinding> GetValidationFindings()
        {
            return new List<ValidationFinding>();
        }

        /// <summary>
        /// Gets the recorded log messages as log entries, newest first.
        /// </summary>
        /// <returns>List of <see cref="LogEntry"/> </returns>
        public IList<LogEntry> GetDashboardLogs()
        {
            // Each stored line must be in the "|" layout LogEntry parses; a header, footer or
            // other layout line throws during parsing.
            return this.Logs?.Reverse()
                .Select(x => CyviRel.AIVaultAppFramework.Models.LogEntry.FromString(x))
                ?.ToList() ?? new List<LogEntry>();
        }


    }

}
