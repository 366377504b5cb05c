using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Interfaces.Domain;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

namespace CyviRel.AIVaultAppFramework.Dashboards.Logging.Commands
{
    /// <summary>
    /// Command that reads the newest entries of the most recently written log file and puts them
    /// into the latest-entries dashboard.
    /// </summary>
    public class RetrieveLatestLogEntriesCommand
        : AbstractLogDashboardCommand
    {
        /// <summary>
        /// The command id, called from the latest-entries dashboard.
        /// </summary>
        public static readonly string CommandId = "__RetrieveLatestLogEntries";

        /// <summary>
        /// How many lines are returned when the client does not say.
        /// </summary>
        public const int DefaultEntryCount = 100;

        private RetrieveLatestLogEntriesCommand() { }

        /// <summary>
        /// Constructs the command for the given configuration service and instance.
        /// </summary>
        public static RetrieveLatestLogEntriesCommand Create<TConfig>(ConfigurableService<TConfig> service, string instanceId = "") where TConfig : class, new()
        {
            return new RetrieveLatestLogEntriesCommand
            {
                ID = RetrieveLatestLogEntriesCommand.CommandId,
                InstanceId = instanceId,
                Locations = new List<ICommandLocation>(),
                ExtensionMethod = new MethodSourceDefinition(new ExtendedVaultExtensionMethodSource
                {
                    Read = service.GetExtendedVaultExtensionMethodCall(instanceId, RetrieveLatestLogEntriesCommand.CommandId, null)
                })
            };
        }

        /// <inheritdoc/>
        public override IEnumerable<IClientDirective> ExecuteCommand(IApplicationContext applicationContext, IOperationContext operationContext, Dictionary<string, object> inputs)
        {
            var count = DefaultEntryCount;
            // Any value whose text parses to a positive int is accepted. Zero, negative, missing
            // or unparsable values keep the default of 100.
            if (inputs != null && inputs.TryGetValue("count", out var requested) && int.TryParse(requested?.ToString(), out var parsed) && parsed > 0)
                count = parsed;

            // Only the first file ResolveLogFiles returns is read, so "latest" depends on the
            // order of that list.
            var latest = this.ResolveLogFiles(applicationContext).FirstOrDefault();
            var lines = new List<string>();
            if (latest != null)
            {
                var path = this.ResolveLogFilePath(applicationContext, latest.RelativePath);
                // FileShare.ReadWrite allows reading a file the logger is still writing to.
                using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lines.Add(line);
                        if (lines.Count > count)
                            lines.RemoveAt(0);
                    }
                }
            }

            // Each line is HTML-encoded so markup characters in log text show as text. No file or
            // an empty file gives the "No log entries." text.
            yield return new UpdateDashboardContent
            {
                Target = "#logEntries",
                Mode = DashboardUpdateMode.Inner,
                Content = lines.Count == 0
                    ? "<p>No log entries.</p>"
                    : "<pre>" + string.Join("\n", lines.Select(l => HttpUtility.HtmlEncode(l))) + "</pre>"
            };
        }
    }
}
