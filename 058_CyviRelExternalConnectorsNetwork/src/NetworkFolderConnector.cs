/*
 * Provides a repository connector for network folders that hands out NetworkFolderConnection
 * objects and customises dashboards, default configuration, validation and configuration-editor
 * commands. Saving a configuration records the save time per instance in a static dictionary.
 * GetDashboardContent reads that time so an instance dashboard refreshes every 2 seconds instead
 * of 60 for 10 seconds after a save. A custom refresh command is registered in
 * GetServiceSubDomainCommands and routed by ExecuteCustomExtensionMethod to
 * RefreshDashboardAndStatusImpl. That method returns client directives that replace both the
 * dashboard and the status summary.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration; 
using SolviVio.Configuration;
using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
    public class NetworkFolderConnector
        : RepositoryConnectorService
            <
                RepositoryConnectorConfiguration<ConfigurationRoot>
            >
    {
        public override string Name
        {
            get
            {
                return "Network Folder";
            }
        }

        /// <summary>
        /// A new Guid is parsed from the same constant on every get, so all calls return equal
        /// values.
        /// </summary>
        public override Guid Guid { get { return new Guid("1EB12234-5A97-4E7C-80B2-C312696588E2"); } }
        /// <summary>
        /// Taken from the vault application in the constructor and passed to each connection built
        /// by CreateRepositoryConnection.
        /// </summary>
        public CancellationToken StopToken { get; set; }

        /// <summary>
        /// Static, so it is shared by every connector object, and keyed by configuration instance
        /// name; this class only adds or overwrites entries.
        /// </summary>
        static readonly Dictionary<string, DateTime> lastSavedByInstance = new Dictionary<string, DateTime>();

        /// <summary>
        /// A dashboard generator that we need to use for our dashboard.
        /// </summary>
        protected override RepositoryDashboardGenerator RepositoryDashboardGenerator { get; } = new NetworkFolderConnectorDashboardGenerator();

        public NetworkFolderConnector
        (
            IOperationContext operationContext,
            VaultApplication vaultApplication
        )
            : base(operationContext, vaultApplication)
        {
            this.StopToken = vaultApplication.StopToken;
        }

        public override string GetDashboardContent(IOperationContext operationContext, string instance)
        {
            StatusDashboard dashboard;

            // A name that matches a stored configuration gets its own dashboard; any other value
            // gets a summary built from the status of every configuration.
            if (this.ConfigurationManager.GetAvailableConfigurations(operationContext, this).Contains(instance))
            {
                var status = this.GetRepositoryConnectionStatus(operationContext, instance);
                // shorter period of refresh for the recently saved
                var refreshPeriod = 60;
                var refreshCommand = NetworkFolderConnectionCommands.RefreshDashboardAndStatus;
                // For example, a save 7 seconds ago gives save time plus 10 later than now, so the
                // period becomes 2; a save 11 seconds ago keeps 60.
                if (lastSavedByInstance.TryGetValue(instance, out var saveTime) && saveTime.AddSeconds(10) > DateTime.Now)
                    refreshPeriod = 2;
  
                // The cast reaches the overload that takes a refresh period and command; it
                // depends on the property initializer having created a
                // NetworkFolderConnectorDashboardGenerator.
                dashboard = (this.RepositoryDashboardGenerator as NetworkFolderConnectorDashboardGenerator).CreateInstanceDashboard(status, refreshPeriod, refreshCommand);
            }
            else
            {
                var statuses = new List<RepositoryConnectionStatus>();
                foreach (var connectionId in this.ConfigurationManager.GetAvailableConfigurations(operationContext, this))
                    statuses.Add(this.GetRepositoryConnectionStatus(operationContext, connectionId)); 
                dashboard = this.RepositoryDashboardGenerator.CreateSummaryDashboard(statuses);
            }
            return dashboard.ToString();
        }

        public override string GetDefaultConfigurationString(IOperationContext operationContext, string instance)
        {
            string suggestedName;

            // An empty instance name means a new configuration, so the loop picks the first
            // numbered name not already in use.
            if (string.IsNullOrEmpty(instance))
            {
                var connections = 
                    this.GetRepositoryConnectionIds(operationContext, false)
                        .Select(connectionId => this.GetDisplayName(operationContext, connectionId, true).ToLower())
                        .ToList();
                var typeCount = 1;
                // Both sides are lowercased, so the match ignores case; with "Connection (1)" and
                // "connection (2)" present, it tries 1, 2 and 3 and stops at "Connection (3)".
                do
                {
                    suggestedName = $"Connection ({typeCount})";
                    typeCount += 1;
                }
                while (connections.Exists(s => s == suggestedName.ToLower()));
            }
            else
                suggestedName = this.GetDisplayName(operationContext, instance, true);

            // The display name is substituted into the default configuration template at its
            // placeholder.
            return ConfigurationRoot.GetDefaultConfiguration().Replace("%%DISPLAY_NAME%%", suggestedName);
        }
        
        public override IEnumerable<ValidationFinding> RunCustomValidation(IOperationContext operationContext, string instance, RepositoryConnectorConfiguration<ConfigurationRoot> config)
        {
            var declaration = config.Declaration;
            var newCustomConfiguration = config.CustomConfiguration;
            // The stored configuration is loaded so the validator can compare the new values
            // against the old ones.
            var oldCustomConfiguration =
                this.ConfigurationManager
                    .LoadConfiguration<RepositoryConnectorConfiguration<ConfigurationRoot>>(operationContext, this, instance).CustomConfiguration;

            // This is an iterator, so the load and the validation run only when the caller
            // enumerates, and custom findings come before the base class findings.
            foreach (var finding in ConfigurationValidator.ValidateConfiguration(declaration, newCustomConfiguration, oldCustomConfiguration))
                yield return finding;

            foreach (var finding in base.RunCustomValidation(operationContext, instance, config))
                yield return finding;
        }

        public override IRepositoryConnection CreateRepositoryConnection(RepositoryConnectionParameters<RepositoryConnectorConfiguration<ConfigurationRoot>> connectionParameters)
        {
            return new NetworkFolderConnection(this.ApplicationContext, connectionParameters, StopToken);
        }

        public override string SaveConfigurationExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            // The timestamp is written before the base save runs, so it is set even if that save
            // throws.
            lastSavedByInstance[instance] = DateTime.Now;
            return base.SaveConfigurationExtensionMethodImpl(operationContext, instance, inputs);
        }

        public override List<IConfigurationDomainCommand> GetServiceSubDomainCommands(string instance)
        {
            var baseCommands = base.GetServiceSubDomainCommands(instance);
            // The read source points at the refresh extension method, which lets the client call
            // RefreshDashboardAndStatus for this instance.
            var showProgressMethodSource = new SolviVio.Configuration.Domain.ExtendedVaultExtensionMethodSource
            {
                Read = this.GetExtendedVaultExtensionMethodCall(instance, NetworkFolderConnectionCommands.RefreshDashboardAndStatus)
            };

            var refreshCommand = new ConfigurationDomainCommand()
            {
                ID = NetworkFolderConnectionCommands.RefreshDashboardAndStatus,
                ExtensionMethod = new SolviVio.Configuration.Interfaces.Domain.MethodSourceDefinition(showProgressMethodSource),
            };

            // The command is appended to the list returned by the base class, so the base commands
            // stay available.
            baseCommands.Add(refreshCommand);
            return baseCommands;
        }

        public override string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instance, string method, Dictionary<string, object> inputs)
        {
            // The match is exact and case-sensitive, and every other method name goes to the base
            // class.
            if (method == NetworkFolderConnectionCommands.RefreshDashboardAndStatus)
                return this.RefreshDashboardAndStatusImpl(operationContext, instance); 
            return base.ExecuteCustomExtensionMethod(operationContext, instance, method, inputs);
        }


        public virtual string RefreshDashboardAndStatusImpl(IOperationContext operationContext, string instance)
        {
            var commandResponse = new SolviVio.Configuration.Domain.ConfigurationDomainCommandResponse();

            var r = this.GetRepositoryConnectionStatus(operationContext, instance);
            // Uses the generator's plain overload, so this dashboard has no custom refresh period
            // or command.
            var dashboardObj = this.RepositoryDashboardGenerator.CreateInstanceDashboard(r);
            commandResponse.Directives.Add(new SolviVio.Configuration.Domain.ClientDirective.UpdateDashboardContent() { Content = dashboardObj.ToString() });
            
            var summary = this.GetServiceSubDomainStatus(operationContext, instance);

            commandResponse.Directives.Add(new SolviVio.Configuration.Domain.ClientDirective.UpdateStatusSummary()
            {
                StatusSummary = summary
            });

            // The response carries both directives and is serialised by the configuration manager
            // as the method's string result.
            return ConfigurationManager.SerializeObject(this, commandResponse); 
        }


     
        private static class NetworkFolderConnectionCommands
        { 
            /// <summary>
            /// Serves as both the command ID and the method name, so the registered command and the
            /// dispatch in ExecuteCustomExtensionMethod match.
            /// </summary>
            public const string RefreshDashboardAndStatus = "RefreshDashboardAndStatus";
        }
    }
}
