using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SolviVio.Configuration.AdminConfigurations;
using System.Text.RegularExpressions;
using CyviRel.Extensibility.Framework.Applications;
using System.Runtime.Serialization;
using System.Reflection;
using Newtonsoft.Json;

namespace CyviRel.Extensibility.Framework.Diagnostics
{
    public class LogDownloadDashboard
    {
        const string DashboardResourceId = "CyviRel.Extensibility.Framework.Diagnostics.DefaultLogDownloadDashboard.html";
        const string DebugResourcePath = @"C:\GIT\m-files\src\ExternalConnectors\CyviRel.JALMETRAPlugin.OleDb\Diagnostics\DefaultLogDownloadDashboard.html";

        private readonly CustomDomainCommand showDashboardCmd;
        private readonly CustomDomainCommand downloadLogsCmd;

        private readonly string rootPath;
        private readonly VaultApplication application;

        public bool ValidLogPath => !string.IsNullOrWhiteSpace(rootPath);

        public LogDownloadDashboard(VaultApplication application)
        {
            this.application = application;

            rootPath = ResolveRootLogPath(application);

            this.showDashboardCmd = new CustomDomainCommand()
            {
                ID = "__ShowSelectLogDownloadDashboard",
                DisplayName = "Download Logs",
                Execute = this.ShowLogSelectionDashboard,
                Locations = new List<SolviVio.Configuration.Interfaces.Domain.ICommandLocation>() {
                    new SolviVio.Configuration.Domain.DomainMenuCommandLocation()
                }
            };
            this.downloadLogsCmd = new CustomDomainCommand()
            {
                ID = "__DownloadSelectedLogs",
                Execute = this.DownloadLogs
            };
        }

        public IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
        {
            yield return this.showDashboardCmd;
            yield return this.downloadLogsCmd;
        }

        public static string ResolveRootLogPath(VaultApplication application)
        {
            string t_appLogRoot = application.ApplicationContext.LogPath;

            if (!string.IsNullOrWhiteSpace(t_appLogRoot) &&
                Path.IsPathRooted(t_appLogRoot))
            {
                var t_applicationId = application.ApplicationContext.Guid.ToString("D").ToUpper();
                var t_serverId = System.Guid.Parse(
                    application.ApplicationContext.PermanentVault.GetVaultServerAttachments().Cast<MFilesAPI.VaultServerAttachment>()
                        .FirstOrDefault(p => p?.IsCurrent ?? false)?.ServerID
                        ).ToString("D").ToUpper();

                var t_regex = new Regex($@"[\\/]Applogs[\\/]{t_applicationId}[\\/]{t_serverId}[\\/]\d+[\\/]$");

                if (t_regex.IsMatch(t_appLogRoot))
                {
                    return Path.GetFullPath(Path.Combine(t_appLogRoot, @"..//.."));
                }
            }

            return null;
        }

        void DownloadLogs(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
                throw new Exception("The server environment does not support downloading application logs.");

            IEnumerable<string> logFiles = ((Newtonsoft.Json.Linq.JArray)((CyviRel.Extensibility.Framework.Applications.ExtensionMethodExConfigurationRequestContext)context).ExtensionMethodInputs["files"])
                .Select(p => (string)p);

            if (logFiles.Count() == 0)
                logFiles = ResolveLogFiles().Select(f => f.RelativePath).ToArray();

            if (logFiles.Count() == 0)
                throw new FileNotFoundException();

            string content64 = null;
            var verboseLoggingList = new List<string>();
            long sumOfBytes = 0;
            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (var logFile in logFiles)
                    {
                        var path = Path.GetFullPath(Path.Combine(rootPath, logFile));

                        if (!path.StartsWith(rootPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar) ||
                            Path.GetExtension(path).ToLower() != ".log" ||
                            !File.Exists(path))
                        {
                            throw new FileNotFoundException();
                        }

                        var entry = archive.CreateEntry(logFile, CompressionLevel.Optimal);
                        using (var fileInput = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var entryOutput = entry.Open())
                        {
                            fileInput.CopyTo(entryOutput);
                            var bytes = fileInput.Length;
                            verboseLoggingList.Add($"{logFile}: {bytes} bytes");
                            sumOfBytes += bytes;
                        }
                    }
                }
                content64 = Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length);
            }

            var directories = clientOps.Directives;
            directories.Add(new SolviVio.Configuration.Domain.ClientDirective.PromptDownloadFile
            {
                Name = $"{context.Vault.Name}_{application.ApplicationContext.Name}_Logs_{DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")}Z.zip",
                Content = content64,
                Base64Encoded = true,
                Filters = "Zip files (*.zip)|*.zip"
            });
        }



        void ShowLogSelectionDashboard(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
                throw new Exception("The server environment does not support downloading application logs.");

            var logFiles = ResolveLogFiles();

            if (logFiles.Count == 0)
            {
                clientOps.ShowMessage("There are no log files to download.");
                return;
            }

            string html = null;

#if DEBUG
            if (File.Exists(DebugResourcePath))
                html = File.ReadAllText($"{DebugResourcePath}");
#endif

            if (html == null)
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(DashboardResourceId))
                using (var textReader = new StreamReader(stream))
                {
                    html = textReader.ReadToEnd();
                }
            }

            var data = JsonConvert.SerializeObject(new DashboardData
            {
                LogFiles = logFiles,
                Attachments = context.Vault.GetVaultServerAttachments().Cast<MFilesAPI.IVaultServerAttachment>().Select(a => new ServerInfo
                {
                    ServerId = a.ServerID,
                    IsCurrent = a.IsCurrent
                }).ToArray(),
                Source = ((SolviVio.Configuration.Interfaces.Domain.SourceDefinition)clientOps.Manager.CreateCommandMethodSource(clientOps.DefaultNodeLocation, downloadLogsCmd.ID)).Source
            });

            string output = html.Replace("%DATA%", data);

            clientOps.Directives.Add(new SolviVio.Configuration.Domain.ClientDirective.ShowModalDashboard()
            {
                Content = output
            });
        }

        public List<LogFileInfo> ResolveLogFiles()
        {
            if (string.IsNullOrWhiteSpace(rootPath))
                throw new Exception("The server environment does not support downloading application logs.");

            var result = new List<LogFileInfo>();
            foreach (var file in Directory.GetFiles(rootPath, "*.log", SearchOption.AllDirectories))
            {
                var fileInfo = new FileInfo(file);
                fileInfo.Refresh();

                result.Add(new LogFileInfo
                {
                    Size = fileInfo.Length,
                    RelativePath = file.Substring(rootPath.Length).Trim('\\', '/'),
                    Created = fileInfo.CreationTimeUtc,
                    Modified = fileInfo.LastWriteTimeUtc
                });
            }
            return result;
        }

        [DataContract]
        public class DashboardData
        {
            [DataMember(Name = "logFiles")]
            public System.Collections.Generic.IEnumerable<LogFileInfo> LogFiles { get; set; }

            [DataMember(Name = "attachments")]
            public System.Collections.Generic.IEnumerable<ServerInfo> Attachments { get; set; }

            [DataMember(Name = "source")]
            public SolviVio.Configuration.Interfaces.Domain.Source Source { get; set; }

            [DataMember(Name = "text")]
            public System.Collections.Generic.Dictionary<string, string> Text { get; set; } = new System.Collections.Generic.Dictionary<string, string>
            {
                { "title", "Download Log Files" },
                { "instructions", "Select the log files to download." },

                { "quickSelect", "Select:" },
                { "selectAll", "All" },
                { "selectLastHour", "Last Hour" },
                { "selectLast24Hours", "Last 24 Hours" },
                { "selectLastWeek", "Last Week" },
                { "selectNone", "None" },

                { "cancel", "Cancel" },
                { "download", "Download" },
                { "fileSize", "File Size" },
                { "lastModified", "Last Modified" },
                { "serverInstance", "M-Files server instance:" },
                { "connectedServers", "Currently Attached Servers" },
                { "disconnectedServers", "Previously Attached Servers" },
                { "activeServer", "(current session)" },
                { "noFilesSelected", "No log files are selected." }
            };
        }

        [DataContract]
        public class LogFileInfo
        {
            [DataMember(Name = "relativePath")]
            public string RelativePath { get; set; } = null;

            [DataMember(Name = "size")]
            public long Size { get; set; } = 0;

            [DataMember(Name = "created")]
            public System.DateTime Created { get; set; } = System.DateTime.MinValue;

            [DataMember(Name = "modified")]
            public System.DateTime Modified { get; set; } = System.DateTime.MinValue;
        }

        [DataContract]
        public class ServerInfo
        {
            [DataMember(Name = "serverId")]
            public string ServerId { get; set; } = null;

            [DataMember(Name = "isCurrent")]
            public bool IsCurrent { get; set; } = false;
        }
    }
}
