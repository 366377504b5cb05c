using CyviRel.Discovery.ObjectAnalyzer;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Common;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using System;
using System.Linq;

namespace CyviRel.Discovery.InteractiveProcessor
{
	/// <summary>
	/// Provides intelligence service functionality.
	/// </summary>
	public class InteractiveRepositoryAnalyzerIntelligenceProvider : MarshalByRefObject, IIntelligenceProvider
	{
		/// <summary>
		/// Name that may be displayed to the end-user (for diagnostics)
		/// </summary>
		public string Name { get; } = "Interactive Repository Object Analyzer";

		/// <summary>
		/// Can this service extract metadata?
		/// </summary>
		public bool CanExtractMetadata { get; } = true;

		/// <summary>
		/// Our declaration
		/// </summary>
		public IntelligenceServiceDeclaration Declaration { get; }

		public Application Application { get; }

		/// <summary>
		/// Procedure instruction used for Senti free analysis.
		/// </summary>
		private Procedure procedureInstruction;

		public InteractiveRepositoryAnalyzerIntelligenceProvider(string instanceId, IntelligenceServiceConfiguration<ParametrizedAnalysisItem> configuration, Application application)
		{




			this.Declaration = configuration.Declaration;
			Application = application;
			// When the declaration is disabled, the procedure stays null. ExtractMetadata then
			// returns an empty result, and Connect and Disconnect do nothing.
			if (configuration.Declaration.Enabled)
			{
				this.procedureInstruction = InstructionCompiler.BuildFromParametrizedAnalysisItem(new StaticEnvironment(application.ApplicationContext), configuration.CustomConfiguration, null);
			}


		}

		/// <summary>
		/// Extract metadata from the specified request.
		/// </summary>
		/// <param name="request">Specifies what metadata the caller wishes to get.</param>
		/// <returns>Result of the intelligence function.</returns>
		/// <remarks>This method is slow.  Go easy on it, or by default users will wait forever to add documents.</remarks>
		public MetadataResult ExtractMetadata(IOperationContext operationContext, MetadataRequest request)
		{
			if (this.procedureInstruction != null)
			{
				return procedureInstruction.ExtractMetadata(operationContext, request, Application);
			}
			else
			{
				return new MetadataResult();
			}
		}

		public void Connect()
		{
			if (procedureInstruction != null)
			{
				procedureInstruction.Connect(Application.ApplicationContext);
			}
		}

		public void Disconnect()
		{
			if (procedureInstruction != null)
			{
				procedureInstruction.Disconnect(Application.ApplicationContext);
			}
		}
	}
}
