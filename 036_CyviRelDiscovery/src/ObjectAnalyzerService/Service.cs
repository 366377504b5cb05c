/*
 * Registers the analyzer as a multi-instance service under a fixed Guid and name. It creates one
 * Component per configured instance and forwards connect and disconnect to every contained
 * Component.
 */
using System;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Applications;
using MFilesAPI;
using CyviRel.Extensibility.Framework.Applications;


namespace CyviRel.Discovery.ObjectAnalyzerService
{
	public class Service : MultiInstanceIntelligenceComponentService<Configuration>, IInterconnectedService
    {
		
		public static readonly Guid ServiceGuid = new Guid("58954116-68C1-4ADE-9B08-9B10F5A6ADBA");
		public static readonly string ServiceName = "M-Files Discovery Analyzer";
		
		public override Guid Guid => ServiceGuid;
        public override string Name => ServiceName;

        public Service(IOperationContext operationContext, Application vaultApplication) : 
			base(operationContext, vaultApplication)
        {
        }

        protected override ConfigurableIntelligenceComponent<Configuration> CreateIntelligenceComponent(
            string instanceId, Configuration configuration)
        {
            // The cast requires the vault application to be an Application, because Component
            // needs its ApplicationContext.
            return new Component((Application)VaultApplication, instanceId, configuration);
        }

		
        public void Connect(IOperationContext operationContext)
        {
            // Entries of other types in the container are skipped, and each Component connects its
            // own procedure or does nothing if it is disabled.
            ComponentContainer.ForEach(applicationExtension =>
            {
                if (applicationExtension is Component component)
                {
                    component.Connect();
                }
            });
        }

        public void Disconnect(IOperationContext operationContext)
        {
            // Mirrors Connect for each Component in the container.
            ComponentContainer.ForEach(applicationExtension =>
            {
                if (applicationExtension is Component component)
                {
                    component.Disconnect();
                }
            });
        }
    }
}
