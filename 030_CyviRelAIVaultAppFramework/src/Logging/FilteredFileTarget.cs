using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

using NLog;
using NLog.Common;
using NLog.Targets;

namespace CyviRel.AIVaultAppFramework.Logging
{
    /// <summary>
    /// Filtered File Target allows to setup default file target layout, internal and kept file open settings.
    /// The messages are filtered out by log category. This allows to add log messages from particular instance
    /// into particular default file target.
    /// </summary>
    [Target("FilteredFile")]
    public class FilteredFileTarget : FileTarget
    {
        /// <summary>
        /// Gets a <see cref="FilteredFileTarget"/> FilterString value.
        /// </summary>
        public string FilterString { get; }

        /// <summary>
        /// FilteredFileTarget constructor. Initializes the <see cref="FilterString"/> and makes the <b>FileTarget</b> configuration
        /// identical to the given file target configuration.
        /// </summary>
        /// <param name="filterString"> Class of the logger. </param>
        /// <param name="fileTarget"> File target configuration. </param>
        public FilteredFileTarget(string filterString, FileTarget fileTarget)
        {
            // The filter string is the instance prefix; only messages starting with it reach this
            // file.
            FilterString = filterString;
            Name = $"Default_{filterString}";

            // Copies layout, file-handling and archive settings so the per-instance file behaves
            // like the source default target.
            Layout = fileTarget.Layout;
            KeepFileOpen = fileTarget.KeepFileOpen;
            ConcurrentWrites = fileTarget.ConcurrentWrites;
            ArchiveEvery = fileTarget.ArchiveEvery;
            ArchiveFileName = fileTarget.ArchiveFileName;
            ArchiveNumbering = fileTarget.ArchiveNumbering;
            ArchiveDateFormat = fileTarget.ArchiveDateFormat;
            MaxArchiveFiles = fileTarget.MaxArchiveFiles;
            MaxArchiveDays = fileTarget.MaxArchiveDays;
            ArchiveAboveSize = fileTarget.ArchiveAboveSize;
        }

        /// <inheritdoc/>
        protected override void Write(LogEventInfo logEvent)
        {
            // An empty filter string drops every message instead of passing all of them.
            if (string.IsNullOrEmpty(FilterString) || !logEvent.Message.StartsWith(FilterString)) return;

            // The event is shared with the other targets (the dashboard's filters on the same
            // prefix), so it is left as it is; RenderFormattedMessage strips the prefix from
            // what this file gets.
            base.Write(logEvent);
        }

        /// <inheritdoc/>
        protected override void Write(IList<AsyncLogEventInfo> logEvents)
        {
            // Events failing the filter are left out of the batch passed to the base class.
            IList<AsyncLogEventInfo> filteredLogInfos = new List<AsyncLogEventInfo>();
            foreach (var logEventInfo in logEvents)
            {
                if (string.IsNullOrEmpty(FilterString) || !logEventInfo.LogEvent.Message.StartsWith(FilterString)) continue;

                filteredLogInfos.Add(logEventInfo);
            }

            base.Write(filteredLogInfos);
        }

        /// <inheritdoc/>
        protected override void RenderFormattedMessageToStream(LogEventInfo logEvent, StringBuilder formatBuilder, char[] transformBuffer,
            System.IO.MemoryStream streamTarget)
        {
            base.RenderFormattedMessageToStream(logEvent, formatBuilder, transformBuffer, streamTarget);
        }

        /// <inheritdoc/>
        protected override void RenderFormattedMessage(LogEventInfo logEvent, StringBuilder target)
        {
            // Renders the layout directly, from a message without the prefix it begins with.
            Layout.Render(logEvent.WithoutPrefix(FilterString), target);
        }
    }
}
