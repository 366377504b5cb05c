/*
 * Exposes three logging dashboard commands for a configurable service and dispatches an incoming
 * extension method call to the command whose id matches. GetCommands hands out freshly created
 * command instances. TryExecuteLoggingExtensionMethod creates the matching command again, runs it
 * against the service's application context and serializes its directives into a command response.
 * Both paths share only the service passed to the constructor.
 */
using CyviRel.AIVaultAppFramework.Configuration;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration.Interfaces;
using SolviVio.Configuration.Interfaces.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.AIVaultAppFramework.Dashboards.Logging.Commands
{
    /// <summary>
    /// Data contract for one log file, serialized with camel-case member names.
    /// </summary>
    [DataContract]
    public class LogFileInfo
    {
        [DataMember(Name = "relativePath")]
        public string RelativePath { get; set; }
        [DataMember(Name = "size")]
        public long Size { get; set; }
        [DataMember(Name = "created")]
        public DateTime Created { get; set; }
        [DataMember(Name = "lastWrite")]
        public DateTime LastWrite { get; set; }

    }
    public class LoggingDashboardCommandProvider<TConfig> where TConfig : class, new()
    {
        private readonly ConfigurableService<TConfig> service;
        public LoggingDashboardCommandProvider(ConfigurableService<TConfig> service)
        {
            this.service = service;
        }
        /// <summary>
        /// This is a lazy iterator, so every enumeration creates new command instances bound to the
        /// given instance id.
        /// </summary>
        public IEnumerable<IConfigurationDomainCommand> GetCommands(string instanceId="")
        {

            yield return DownloadSelectedLogsDashboardCommand.Create(service, instanceId);
            yield return ShowLatestLogEntriesDashboardCommand.Create(service, instanceId);
            yield return RetrieveLatestLogEntriesCommand.Create(service, instanceId);
        }

        public bool TryExecuteLoggingExtensionMethod(IOperationContext operationContext, string instanceId, string method, Dictionary<string, object> inputs, out string output)
        {
            // Output starts empty so the caller always receives a string, even when no command
            // matches and false is returned.
            output = "";
            AbstractLogDashboardCommand command = null;
            // Method names are compared with exact, case-sensitive equality against each command
            // id.
            if (method == DownloadSelectedLogsDashboardCommand.CommandId)
            {
                command = DownloadSelectedLogsDashboardCommand.Create(service, instanceId);
            }
            else if (method == ShowLatestLogEntriesDashboardCommand.CommandId)
            {
                command = ShowLatestLogEntriesDashboardCommand.Create(service, instanceId);
            }
            else if (method == RetrieveLatestLogEntriesCommand.CommandId)
            {
                command = RetrieveLatestLogEntriesCommand.Create(service, instanceId);
            }
            if (command != null)
            {
                var commandResponse = command.ExecuteCommand(service.ApplicationContext, operationContext, inputs);
                // The directives are materialised into a list and then serialized through the
                // service's configuration manager.
                output = service.ConfigurationManager.SerializeObject(
                    service,
                    new SolviVio.Configuration.Domain.ConfigurationDomainCommandResponse
                    {
                        Directives = commandResponse.ToList()
                    }
                );
                return true;
            }
            return false;
        }
        
    }
}
