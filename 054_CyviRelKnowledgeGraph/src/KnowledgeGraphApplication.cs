/*
 * Vault application entry point. It records the vault application version and the server version
 * in static properties, then creates one KnowledgeGraphService, starts it and exposes it through
 * Services. The installed .NET Framework version is detected once, when the application object is
 * constructed.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.Utilities;
using static CyviRel.Extensibility.Framework.Utilities.DotNetFrameworkDetection;
using SolviVio.Common;
using MFilesAPI;
using System.Collections.Generic;

namespace CyviRel.KnowledgeGraph
{
    public class KnowledgeGraphApplication : VaultApplication
    {
        internal static string ServerVersion { get; private set; } = "0.0.0.0";
        internal static string VaultAppVersion { get; private set; } = "0.0.0.0";
        internal static readonly string clientId = "INDEXER";
        internal static readonly string clientSecret = "<client-secret>";
        internal static readonly string serverId = "INDEXER";

        internal static DotNetVersion MinimumRequiredDotNetFrameworkVersion { get; } = DotNetVersion.NET472;
        internal DotNetVersion InstalledDotNetFrameworkVersion { get; private set; }

        public override IEnumerable<IService> Services => services;

        private readonly List<IService> services = new List<IService>();

        public KnowledgeGraphApplication()
        {
            InstalledDotNetFrameworkVersion = DotNetFrameworkDetection.GetLatestInstalledDotNetVersion();
        }

        protected override void CreateServices(IOperationContext operationContext)
        {

            VaultAppVersion = ApplicationDefinition.Version.ToString();

            ServerVersion = operationContext.TransactionVault.GetServerVersionOfVault().Display;

            var knowledgeGraphService = new KnowledgeGraphService(operationContext, this);
            // StartAsync is waited on synchronously, so CreateServices returns only after startup
            // finishes. If startup throws, the service is never added to the list and Services
            // stays empty.
            knowledgeGraphService.StartAsync(operationContext).GetAwaiter().GetResult();

            services.Add(knowledgeGraphService);

        }

        /// <summary>
        /// Only the base class's uninitialization runs here. The service list is not cleared.
        /// </summary>
        public override void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            base.Uninitialize(operationContext, applicationContext);
           
        }

    }
}
