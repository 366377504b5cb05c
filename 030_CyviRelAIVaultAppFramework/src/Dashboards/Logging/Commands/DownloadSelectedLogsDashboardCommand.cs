using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Interfaces.Domain;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace CyviRel.AIVaultAppFramework.Dashboards.Logging.Commands
{
    /// <summary>
    /// Command that packs the selected log files (all of them when none is selected) into a zip
    /// file and prompts the client to download it.
    /// </summary>
    public class DownloadSelectedLogsDashboardCommand
        : AbstractLogDashboardCommand
    {
        /// <summary>
        /// The command id, also the logging dashboard's "Download" button target.
        /// </summary>
        public static readonly string CommandId = "__DownloadSelectedLogs";

        private DownloadSelectedLogsDashboardCommand() { }

        /// <summary>
        /// Constructs the command for the given configuration service and instance.
        /// </summary>
        public static DownloadSelectedLogsDashboardCommand Create<TConfig>(ConfigurableService<TConfig> service, string instanceId = "") where TConfig : class, new()
        {
            return new DownloadSelectedLogsDashboardCommand
            {
                ID = DownloadSelectedLogsDashboardCommand.CommandId,
                InstanceId = instanceId,
                DisplayName = "Download logs",
                Locations = new List<ICommandLocation>(),
                ExtensionMethod = new MethodSourceDefinition(new ExtendedVaultExtensionMethodSource
                {
                    Read = service.GetExtendedVaultExtensionMethodCall(instanceId, DownloadSelectedLogsDashboardCommand.CommandId, null)
                })
            };
        }

        /// <inheritdoc/>
        public override IEnumerable<IClientDirective> ExecuteCommand(IApplicationContext applicationContext, IOperationContext operationContext, Dictionary<string, object> inputs)
        {
            IEnumerable<string> logFiles = new string[0];
            // A string is itself IEnumerable, so it is excluded here; otherwise a single file name
            // would be split into one-character entries. Null and blank entries are dropped.
            if (inputs != null && inputs.TryGetValue("files", out var files) && files is IEnumerable selected && !(files is string))
                logFiles = selected.Cast<object>().Select(f => f?.ToString()).Where(f => !string.IsNullOrWhiteSpace(f)).ToArray();

            // With no usable selection, every log file is packed.
            if (!logFiles.Any())
                logFiles = this.ResolveLogFiles(applicationContext).Select(f => f.RelativePath).ToArray();

            if (!logFiles.Any())
            {
                yield return new ShowMessage()
                {
                    Message = "There are no log files available for download.",
                };
                // Nothing is offered for download when there are no files.
                yield break;
            }

            string content64;
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream stays usable after the archive is
                // disposed. Disposal writes the zip's central directory, so the buffer is read
                // only after this block closes.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (var logFile in logFiles)
                    {
                        var path = this.ResolveLogFilePath(applicationContext, logFile);
                        // Zip entry names use forward slashes, so backslashes in relative paths
                        // are converted.
                        var entry = archive.CreateEntry(logFile.Replace('\\', '/'), CompressionLevel.Optimal);
                        // FileShare.ReadWrite lets the file be read while a logger still holds it
                        // open for writing.
                        using (var fileInput = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var entryOutput = entry.Open())
                            fileInput.CopyTo(entryOutput);
                    }
                }
                // GetBuffer returns the whole underlying array, which may be longer than the data,
                // so only Length bytes are encoded.
                content64 = Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length);
            }

            // The timestamp is UTC, and the trailing Z in the name marks it as such.
            yield return new PromptDownloadFile
            {
                Name = $"{applicationContext.Name}_Logs_{DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")}Z.zip",
                Content = content64,
                Base64Encoded = true,
                Filters = "Zip files (*.zip)|*.zip"
            };
        }
    }
}
