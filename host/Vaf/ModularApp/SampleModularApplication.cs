using System.Threading;
using MFilesAPI;
using SolviVio;
using SolviVio.Common;
using SolviVio.Module;

namespace CyviRel.Host.Vaf.Modular
{
	/// <summary>
	/// A modular vault application on the framework's base: its modules come from its own assembly
	/// and from the assemblies/ folder beside the framework.
	/// </summary>
	public class SampleModularApplication : ModularVaultApplicationBase, IUsesVaultExtensionMethods
	{
	}

	/// <summary>The module the application holds itself: counts the objects created and tells so when called.</summary>
	public class ApplicationModule : BasicModule
	{
		private bool started;
		private int created;

		public override string GetConfigKey() => "Sample.ApplicationModule";
		public override string GetModuleName() => "Application module";
		public override string GetModuleDescription() => "The module in the application's own assembly.";
		public override void Start() => this.started = true;

		[EventHandler( MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize )]
		public void Created( EventHandlerEnvironment env ) => Interlocked.Increment( ref this.created );

		[VaultExtensionMethod( "Modular.Application", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone )]
		public string Status( EventHandlerEnvironment env ) =>
			$"application module {( this.started ? "started" : "not started" )}, {this.created} objects created; input: {env.Input}";
	}
}
