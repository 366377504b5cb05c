using CyviRel.Host.Vaf;
using CyviRel.Host.Vaf.Modular;
using SolviVio;
using SolviVio.Common;
using Xunit;

namespace Vaf.Tests.Runtime
{
	[Collection( "vault application" )]
	public class ModularApplicationTests
	{
		[Fact]
		public void TheModulesOfTheApplicationAndItsFolderStartHandleEventsAndAnswerExtensionMethods()
		{
			var server = new VafServer( VafServer.CreateVault() );
			server.Load( new SampleModularApplication() );
			try
			{
				var methods = server.Vault.ExtensionMethodOperations;
				// One object is created before the calls, so both replies report "1 objects
				// created" and show that both modules' handlers ran.
				server.Vault.ObjectOperations.CreateNewObjectEx( 0, new MFPropertyValuesBuilder( server.Vault ).SetTitle( "Memo" ).Values, null, false, true );
				Assert.Equal( "application module started, 1 objects created; input: a", methods.ExecuteVaultExtensionMethod( "Modular.Application", "a" ) );
				Assert.Equal( "folder module started, 1 objects created; input: b", methods.ExecuteVaultExtensionMethod( "Modular.Folder", "b" ) );
				// Installing again through the extension method keeps the modules' methods.
				Assert.Equal( "", methods.ExecuteVaultExtensionMethod( "VAF_Install", "" ) );
				// After reinstalling, the folder module still answers, with the same count.
				Assert.Equal( "folder module started, 1 objects created; input: c", methods.ExecuteVaultExtensionMethod( "Modular.Folder", "c" ) );
			}
			finally
			{
				// Unloading in finally keeps a failed assertion from leaving the application
				// loaded for the next test in the collection.
				server.Unload();
			}
		}
	}
}
