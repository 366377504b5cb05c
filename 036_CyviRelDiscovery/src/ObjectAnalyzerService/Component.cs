/*
 * Wraps one configured analyzer instance as a metadata extractor. When the configuration is
 * enabled, the constructor compiles its analysis specification once into a Procedure, and the
 * terminology, extraction, connect and disconnect calls all delegate to that procedure. When it is
 * disabled, the procedure stays null and each call returns an empty result or does nothing.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using CyviRel.Extensibility.Framework.Terminologies;
using MFilesAPI;
using CyviRel.Discovery.ObjectAnalyzer;
using CyviRel.Extensibility.Framework.Applications;

namespace CyviRel.Discovery.ObjectAnalyzerService
{
    public class Component : ConfigurableIntelligenceComponent<Configuration>, IMetadataExtractorComponent
    {
        private Application Application { get; }
        private Procedure procedureInstruction;

        public Component(Application application, string instanceId, Configuration configuration) : base(instanceId, configuration)
        {
            Application = application;
            // Compilation happens only here, so a changed configuration takes effect only through
            // a new Component.
            if (configuration.Enabled)
            {
                procedureInstruction = InstructionCompiler.BuildFromParametrizedAnalysisItem(new StaticEnvironment(application.ApplicationContext), configuration.ParametrizedAnalysisItem);
            }
        }

        public virtual ITerminology GetTerminology(IOperationContext operationContext)
        {
            ITerminology terminology = new TerminologyRaw();
            // An empty TerminologyRaw is returned when the component is disabled.
            if (procedureInstruction != null)
                terminology = procedureInstruction.GetTerminology(operationContext);
            return terminology;
        }
	
        public virtual MetadataResult ExtractMetadata(IOperationContext operationContext, MetadataRequest request, OperationOptions operationOptions)
        {
            // Returns an empty MetadataResult rather than null for a disabled instance.
            return procedureInstruction != null ? procedureInstruction.ExtractMetadata(operationContext, request, Application) : new MetadataResult();
        }
        
        public void Connect()
        {
            // The null-conditional call makes connecting a disabled instance a no-op.
            procedureInstruction?.Connect(Application.ApplicationContext);
        }

        public void Disconnect()
        {
            procedureInstruction?.Disconnect(Application.ApplicationContext);
        }
    }
}
