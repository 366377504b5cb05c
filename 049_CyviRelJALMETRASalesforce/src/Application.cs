/*
 * Vault application entry point: CreateServices builds the one DataSource service that Services
 * reports, switches logging to NLog, and then sets up NLog-based diagnostics.
 */
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.Diagnostics;
using CyviRel.Extensibility.Applications;
using SolviVio.Configuration.Logging.NLog;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog.Configuration;
using System.Collections.Generic;

namespace CyviRel.JALMETRA.Salesforce
{
    class Application : LicencedExternalObjectTypeApplication
    {
        DataSource factory;
        /// <summary>
        /// A new one-element array is built on each read; until CreateServices has run, its element
        /// is null.
        /// </summary>
        public override IEnumerable<IService> Services => new IService[] { this.factory };

        protected override void CreateServices(IOperationContext operationContext)
        {
            this.factory = new DataSource(operationContext, this);

            // Initialize the logger.
            LogManager.Current = new NLogLogManager();

            this.Diagnostics = new VaultApplicationDiagnostics<NLogLoggingConfiguration>(operationContext, this);
            LogManager.GetLogger<Application>().Info($"Application services created.");
        }
    }
}
