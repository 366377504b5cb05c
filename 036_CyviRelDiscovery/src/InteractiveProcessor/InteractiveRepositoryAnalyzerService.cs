using CyviRel.Discovery.ObjectAnalyzer;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Applications.Lib;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using System;

namespace CyviRel.Discovery.InteractiveProcessor
{
	/// <summary>
	/// Sample subclass of <see cref="IntelligenceService{TCustomConfiguration}"/>
	/// </summary>
	public class InteractiveRepositoryAnalyzerService : IntelligenceService<IntelligenceServiceConfiguration<ParametrizedAnalysisItem>>, IInterconnectedService
	{

		public Application Application
		{
			get
			{
				return (Application)this.VaultApplication;
			}
		}

		/// <summary>
		/// Intelligence provider
		/// </summary>
		InteractiveRepositoryAnalyzerIntelligenceProvider IntelligenceProvider { get; set; }

		bool Connected { get; set; } = false;


		/// <summary>
		/// Sample GUID for the add-in.
		/// </summary>
		public override Guid Guid { get; } = new Guid("82973116-42A3-4A68-B2E3-5852A3990C10");

		/// <summary>
		/// User-facing name for the add-in.
		/// </summary>
		public override string Name { get; } = "Interactive Repository Analyzer";


		/// <summary>
		/// Constructor for the sample add-in.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="vaultApplication">The configuration of the vault application.</param>
		public InteractiveRepositoryAnalyzerService(IOperationContext operationContext, VaultApplication vaultApplication)
			: base(operationContext, vaultApplication)
		{
		}

		/// <summary>
		/// Constructs a new intelligence provider for the vault.
		/// </summary>
		/// <param name="instanceId">The instance identifier for the service configuration.</param>
		/// <param name="configuration">The service configuration.</param>
		/// <returns>The intelligence provider.</returns>
		public override IIntelligenceProvider Construct(string instanceId, IntelligenceServiceConfiguration<ParametrizedAnalysisItem> configuration, bool hasConfigurationErrors)
		{
			//disconnect the last intelligence provider before constructing the new one
			if (this.IntelligenceProvider != null)
			{
				// The old provider is disconnected before it is replaced so it does not stay
				// connected unreferenced.
				this.IntelligenceProvider.Disconnect();
			}

			this.IntelligenceProvider = new InteractiveRepositoryAnalyzerIntelligenceProvider(instanceId, configuration, this.Application);

			// A new provider connects immediately only if the service is already connected.
			// Otherwise Connect does it later.
			if (this.Connected)
			{
				this.IntelligenceProvider.Connect();
			}

			return this.IntelligenceProvider;
		}

		/// <summary>
		/// Gets the terminology (essentially, the metadata structure) for the specified vault.
		/// </summary>
		/// <param name="operationContext">The operatoin context.</param>
		/// <param name="instanceId">The instance identifier for the service configuration.</param>
		/// <returns>The terminology (basically the metadata structure).  Note that the result may be null.</returns>
		public override ITerminology GetTerminology(IOperationContext operationContext, string instanceId)
		{
			bool hasConfigurationErrors = false;
			// The loaded configuration is used without a null check.
			IntelligenceServiceConfiguration<ParametrizedAnalysisItem> configuration = this.LoadAndValidateProviderConfiguration(operationContext, instanceId, out hasConfigurationErrors); //Both 'hasConfigurationErrors' and 'instanceId' variant is not checked.
			ParametrizedAnalysisItem pai = configuration.CustomConfiguration;
			StaticEnvironment sEnv = new StaticEnvironment(((VaultApplication)this.Application).ApplicationContext);
			// The whole procedure is compiled on each call just to read its terminology.
			return InstructionCompiler.BuildFromParametrizedAnalysisItem(sEnv, pai, null).GetTerminology(operationContext);
		}

		/// <summary>
		/// Called when the vault application is out of suspend mode and is about to start serving objects.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		public void Connect(IOperationContext operationContext)
		{
			if (this.IntelligenceProvider != null)
			{
				this.IntelligenceProvider.Connect();
			}

			this.Connected = true;
		}

		/// <summary>
		/// Called when the vault application is about to enter suspended mode.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		public void Disconnect(IOperationContext operationContext)
		{
			if (this.IntelligenceProvider != null)
			{
				this.IntelligenceProvider.Disconnect();
			}

			// The provider is dropped on disconnect, so Connect has nothing to connect until
			// Construct runs again.
			this.IntelligenceProvider = null;
			this.Connected = false;
		}
	}

}
