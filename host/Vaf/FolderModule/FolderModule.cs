using System.Threading;
using MFilesAPI;
using SolviVio;
using SolviVio.Common;
using SolviVio.Module;

namespace CyviRel.Host.Vaf.Modular
{
	/// <summary>A module delivered apart from the application: counts the objects created and tells so when called.</summary>
	public class FolderModule : BasicModule
	{
		/// <summary>
		/// Set only by Start, so Status reports "not started" until the host has started the
		/// module.
		/// </summary>
		private bool started;
		private int created;

		public override string GetConfigKey() => "Sample.FolderModule";
		public override string GetModuleName() => "Folder module";
		public override string GetModuleDescription() => "The module in the assemblies folder.";
		public override void Start() => this.started = true;

		/// <summary>
		/// Raised atomically, so increments from event calls that overlap are not lost.
		/// </summary>
		[EventHandler( MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize )]
		public void Created( EventHandlerEnvironment env ) => Interlocked.Increment( ref this.created );

		[VaultExtensionMethod( "Modular.Folder", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone )]
		public string Status( EventHandlerEnvironment env ) =>
			$"folder module {( this.started ? "started" : "not started" )}, {this.created} objects created; input: {env.Input}";
	}
}
