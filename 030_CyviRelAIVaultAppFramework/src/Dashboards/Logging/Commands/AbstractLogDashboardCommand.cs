using CyviRel.Extensibility.Applications;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Interfaces.Domain;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyviRel.AIVaultAppFramework.Dashboards.Logging.Commands
{
    /// <summary>
    /// Base of the log dashboard commands: a domain command bound to one configuration instance,
    /// executed through the logging extension method, with access to the application's log files.
    /// </summary>
    public abstract class AbstractLogDashboardCommand
        : ConfigurationDomainCommand
    {
        /// <summary>
        /// The configuration instance the command was created for.
        /// </summary>
        public string InstanceId { get; set; }

        /// <summary>
        /// Executes the command and returns the directives for the client.
        /// </summary>
        public abstract IEnumerable<IClientDirective> ExecuteCommand(IApplicationContext applicationContext, IOperationContext operationContext, Dictionary<string, object> inputs);

        /// <summary>
        /// Lists the log files under the application's log root, newest first, with paths relative to the root.
        /// </summary>
        protected List<LogFileInfo> ResolveLogFiles(IApplicationContext applicationContext)
        {
            var rootPath = applicationContext?.LogPathRoot;
            var result = new List<LogFileInfo>();
            if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
                return result;

            foreach (var file in Directory.GetFiles(rootPath, "*.log", SearchOption.AllDirectories))
            {
                var fileInfo = new FileInfo(file);
                result.Add(new LogFileInfo
                {
                    RelativePath = file.Substring(rootPath.Length).TrimStart('\\', '/'),
                    Size = fileInfo.Length,
                    Created = fileInfo.CreationTimeUtc,
                    LastWrite = fileInfo.LastWriteTimeUtc
                });
            }
            return result.OrderByDescending(f => f.LastWrite).ToList();
        }

        /// <summary>
        /// Resolves a relative log file path under the log root; only existing .log files inside the root are accepted.
        /// </summary>
        protected string ResolveLogFilePath(IApplicationContext applicationContext, string relativePath)
        {
            var rootPath = Path.GetFullPath(applicationContext.LogPathRoot);
            var path = Path.GetFullPath(Path.Combine(rootPath, relativePath));
            if (!path.StartsWith(rootPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar) ||
                Path.GetExtension(path).ToLower() != ".log" ||
                !File.Exists(path))
            {
                throw new FileNotFoundException(relativePath);
            }
            return path;
        }
    }
}
