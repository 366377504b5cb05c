using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CyviRel.BatchProcessor.Components;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor;
using CyviRel.Extensibility.Applications;
using CyviRel.ExternalConnectors.SmartMigration;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Xunit;

namespace Migration.Tests
{
	/// <summary>
	/// The smart migration application (053): a licensed application, and the duplicate check its
	/// evaluation and migration rest on.
	/// </summary>
	public class SmartMigrationTests : IDisposable
	{
		/// <summary>
		/// Unique per test instance, as xUnit builds a new instance for each test; Dispose removes
		/// it.
		/// </summary>
		readonly string root = Path.Combine( Path.GetTempPath(), "migration-tests-" + Guid.NewGuid().ToString( "N" ) );
		readonly Vault vault = HostVault.Create();

		public void Dispose()
		{
			// Only some tests create the folder, so Dispose checks before deleting.
			if( Directory.Exists( this.root ) )
				Directory.Delete( this.root, true );
		}

		/// <summary>
		/// A missing licence, an empty one and a parsed licence text must all fail the check.
		/// </summary>
		[Theory]
		[InlineData( null )]
		[InlineData( "" )]
		[InlineData( "{\"LicenseStatus\":2,\"IsValid\":true,\"Application\":\"00000000-0000-0000-0000-000000000000\"}" )]
		public void TheApplicationCreatesNoMigrationServiceWithoutAValidLicence( string licence )
		{
			var app = new Application();
			var context = new HostApplicationContext( this.vault, Guid.NewGuid(), "SmartMigration", licence, Path.Combine( this.root, "Server", "Vaults", "Sample", "Apps" ) );
			app.Initialize( new HostOperationContext( this.vault ), context );

			// A failed licence check creates no batch processor service.
			Assert.Null( app.SmartMigrationBatchProcessor );
			var status = app.GetApplicationLicenseStatus();
			Assert.NotEqual( MFApplicationLicenseStatus.MFApplicationLicenseStatusValid, status );
			Assert.NotEqual( MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial, status );
			Assert.NotEqual( MFApplicationLicenseStatus.MFApplicationLicenseStatusGracePeriod, status );
		}

		[Fact]
		public void AnItemPassesTheDuplicateCheckOnlyWhenNoOtherItemAndNoVaultFileHasItsContent()
		{
			Directory.CreateDirectory( this.root );
			var path = Path.Combine( this.root, "contract.txt" );
			File.WriteAllText( path, "Signed contract" );
			var files = new SourceObjectFiles();
			files.Add( -1, new SourceObjectFile { SourceFilePath = path, Title = "contract", Extension = "txt" } );
			var title = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle };
			title.Value.SetValue( MFDataType.MFDatatypeText, "contract" );
			var props = new PropertyValues();
			props.Add( -1, title );
			// The vault document holds "Signed contract", the content the third check below finds
			// in the vault.
			var inVault = this.vault.ObjectOperations.CreateNewObjectEx( (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, props, files, true, true );
			var state = new MigrationInstanceStateFactory().Create( this.vault, "instance" );

			// The first item with new content passes, a second item with the same content does not.
			Assert.True( DuplicateUtilities.DelegateDuplicateCheck( "Draft offer", state, new ObjID { Type = 0, ID = 101 }, true ) );
			// The same text under another ID fails, and only the first content is recorded: one
			// checksum.
			Assert.False( DuplicateUtilities.DelegateDuplicateCheck( "Draft offer", state, new ObjID { Type = 0, ID = 102 }, true ) );
			Assert.Single( state.CheckSums );

			// An item whose content a vault file already has does not pass; both are recorded.
			var item = new ObjID { Type = 0, ID = 103 };
			Assert.False( DuplicateUtilities.DelegateDuplicateCheck( "Signed contract", state, item, true ) );
			// The single vault group links the new item with the vault document that has its
			// content.
			var group = Assert.Single( state.VaultCheckSums ).Value;
			Assert.Contains( item, group );
			Assert.Contains( group, x => x.ID == inVault.ObjVer.ID );
		}

		/// <summary>The application behind its licence check: the service its Initialize creates once the licence passes.</summary>
		SmartMigrationMultiService BehindTheCheck()
		{
			var app = new Application();
			var operation = new HostOperationContext( this.vault );
			app.Initialize( operation, new HostApplicationContext( this.vault, Guid.NewGuid(), "SmartMigration", null, Path.Combine( this.root, "Apps" ) ) );
			// Initialize with a null licence creates no service (see the first test), so the
			// private CreateServices is invoked directly. If it is renamed, GetMethod returns null
			// and this line throws.
			typeof( Application ).GetMethod( "CreateServices", BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( app, new object[] { operation } );
			return app.SmartMigrationBatchProcessor;
		}

		[Fact]
		public void EvaluatingANewConfigurationWithNothingToEvaluateLeavesItEditable()
		{
			var service = this.BehindTheCheck();
			var operation = new HostOperationContext( this.vault );
			service.ExecuteExtensionMethod( operation, "new", "AddConfiguration", "{}" );

			service.ExecuteExtensionMethod( operation, "new", "EvaluateNowCommandId", "{}" );

			// With no objects the evaluation never enters DryRun, so the configuration can still
			// be saved.
			Assert.NotEqual( RunStateEnum.DryRun, service.InstanceModelManager.GetInstanceModel( "new" ).State.RunState );
			var text = Newtonsoft.Json.JsonConvert.SerializeObject( new { migrationConfiguration = new { objectType = "Unmanaged" } } );
			// Record.Exception returns null when nothing throws, so a save that succeeds fails the
			// next line with a null reference rather than an assertion.
			var refusal = Record.Exception( () => service.ExecuteExtensionMethod( operation, "new", "SaveConfiguration", Newtonsoft.Json.JsonConvert.SerializeObject( new { text } ) ) );
			// The save gets as far as checking the configuration, which still lacks its connection.
			Assert.StartsWith( "Configuration error", refusal.Message );
		}

		[Fact]
		public void TheEvaluatedAndMigratedCountsOutlastTheCleanUpOfTheirLists()
		{
			var service = this.BehindTheCheck();
			service.ExecuteExtensionMethod( new HostOperationContext( this.vault ), "new", "AddConfiguration", "{}" );
			var model = (MigrationInstanceModel)service.InstanceModelManager.GetInstanceModel( "new" );
			model.InstanceState.ObjectIDs.Add( Tuple.Create( new ObjID { Type = 0, ID = 1 }, true ) );
			model.InstanceState.ObjectIDs.Add( Tuple.Create( new ObjID { Type = 0, ID = 2 }, true ) );
			model.InstanceState.MigratedObjectIDs.Add( Tuple.Create( new ObjID { Type = 0, ID = 1 }, true ) );

			// Both members are non-public and are reached by name; each is invoked with no
			// arguments.
			Func<string, object> call = name => typeof( MigrationInstanceModel ).GetMethod( name, BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( model, null );
			model.CleanUpEvaluation();
			call( "CleanUpMigration" );

			// The count still reflects the two IDs added before the clean-up.
			Assert.Equal( 2, model.GetObjectCount() );
			// One migrated of two evaluated gives 1 / 2 = 50 percent.
			Assert.Equal( 50, call( "MigrationPercent" ) );
		}

		[Fact]
		public void TheEvaluationReportFlagsAsDuplicatesOnlyTheFilesWhoseContentAnotherHas()
		{
			var service = this.BehindTheCheck();
			service.ExecuteExtensionMethod( new HostOperationContext( this.vault ), "new", "AddConfiguration", "{}" );
			var model = (MigrationInstanceModel)service.InstanceModelManager.GetInstanceModel( "new" );
			foreach( var (name, text) in new[] { ( "contract.txt", "Signed contract" ), ( "offer.txt", "Draft offer" ), ( "offer copy.txt", "Draft offer" ) } )
			{
				// IDs follow the count of added items: 1, 2, then 3 for the copy, which is never
				// added.
				var id = new ObjID { Type = 0, ID = model.InstanceState.ObjectIDs.Count + 1, ExternalRepositoryName = "share", ExternalRepositoryObjectID = "F:" + name };
				// Only items that pass the check are added, so "offer copy.txt", with the same
				// content as "offer.txt", gives no row.
				if( DuplicateUtilities.DelegateDuplicateCheck( text, model.InstanceState, id, true ) )
					model.AddObjID( id );
			}

			// Skip(1) drops the header line; the comma split holds because no value here contains
			// a comma.
			var rows = new SmartMigrationMainReport( false, true, n => n ).GenerateReportContent( model, true )
				.Split( new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries ).Skip( 1 ).Select( r => r.Split( ',' ) );

			// Column 1 reads without the extension, and column 6 is the duplicate flag. "offer" is
			// flagged because the rejected copy shares its content.
			Assert.Equal( new[] { "F:contract false", "F:offer true" }, rows.Select( r => r[ 1 ] + " " + r[ 6 ] ) );
		}
	}
}
