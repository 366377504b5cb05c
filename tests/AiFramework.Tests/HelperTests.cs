using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.AIVaultAppFramework.Analytics;
using CyviRel.AIVaultAppFramework.Attributes;
using CyviRel.AIVaultAppFramework;
using CyviRel.AIVaultAppFramework.Helpers;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using SolviVio.Configuration;
using Xunit;

namespace CyviRel.Tests.AiFramework
{
	/// <summary>Analytics events, feature flags and the vault helpers of the framework.</summary>
	public class HelperTests : IDisposable
	{
		readonly Vault vault = HostVault.Create();
		readonly string root = Path.Combine( Path.GetTempPath(), "ai-helpers-" + Guid.NewGuid().ToString( "N" ) );
		readonly HostApplicationContext context;

		public HelperTests()
		{
			this.context = new HostApplicationContext( vault, Guid.NewGuid(), "Analytics sample", null, root );
		}

		public void Dispose()
		{
			if( Directory.Exists( root ) )
				Directory.Delete( root, true );
		}

		[Fact]
		public void AnalyticsEventIsBuiltAndSentToTheServerWithTheApplicationsProperties()
		{
			var service = new ExternalConnectorHostAnalyticsService( context );
			// The service must report the vault's own GUID even after a caller sets this property
			// globally.
			service.SetGlobalProperty( AIAnalyticsProperties.VaultGuid, "forged" );
			var failures = new List<string>();

			AnalyticsEventBuilder.CreateBuilder( service, "Indexed", "AI", ( m, e ) => failures.Add( m ) )
				.WithMetric( "objects", 3 )
				.WithMetric( "broken", () => throw new InvalidOperationException() )
				.WithProperty( "source", "test" )
				.Send();

			var message = Assert.Single( context.Messages );
			Assert.StartsWith( "analytics AI/Indexed: ", message );
			var json = JObject.Parse( message.Substring( "analytics AI/Indexed: ".Length ) );
			// Metrics and properties arrive as arrays of one-property objects and are flattened
			// here; ToDictionary throws if a name appears twice.
			var metrics = json[ "metrics" ].Children<JObject>().SelectMany( o => o.Properties() ).ToDictionary( p => p.Name, p => (double)p.Value );
			var properties = json[ "properties" ].Children<JObject>().SelectMany( o => o.Properties() ).ToDictionary( p => p.Name, p => (string)p.Value );
			Assert.Equal( new Dictionary<string, double> { { "objects", 3 } }, metrics );
			Assert.Equal( "test", properties[ "source" ] );
			Assert.Equal( vault.GetGUID(), properties[ AIAnalyticsProperties.VaultGuid ] );
			Assert.Equal( "Analytics sample", properties[ AIAnalyticsProperties.VaultApplicationName ] );
			// The failure text is the builder method, then event name and category joined by "-",
			// then the metric name.
			Assert.Equal( new[] { "WithMetric: Indexed-AI: broken" }, failures );
		}

		[Fact]
		public void FeatureFlagAttributesHideConfigurationFieldsInAdminRequests()
		{
			var request = new ConfigurableServiceConfigurationRequestContext( new HostOperationContext( vault ), context );

			// No flag is set on this server, so a flagged field stays hidden; without a vault it is hidden too.
			Assert.False( new FlaggedFeatureAttribute( "AI.Preview" ).CanGenerateMember( null, request ) );
			Assert.False( new FlaggedFeatureAttribute( "AI.Preview" ).CanGenerateMember( null, null ) );
			// A field disabled by a feature is hidden from the editor but still generated outside it.
			Assert.False( new DisabledByFeatureAttribute( "AI.Legacy" ).CanGenerateMember( null, request ) );
			Assert.True( new DisabledByFeatureAttribute( "AI.Legacy" ).CanGenerateMember( null, null ) );
		}

		[Fact]
		public void IdentifierHelperResolvesStructureByGuidAndAliasAndReportsWhatIsMissing()
		{
			// Clears the helper's static cache so that ids resolved against other tests' vaults
			// cannot answer here.
			MFIdentifierHelper.ClearCache();
			var contract = vault.ClassOperations.AddObjectClassAdmin( new ObjectClassAdmin { Name = "Contract", SemanticAliases = new SemanticAliases { Value = "CL.Contract" } } );
			var projects = vault.ObjectTypeOperations.AddObjectTypeAdmin( new ObjTypeAdmin { ObjectType = new ObjType { NameSingular = "Project" } } ).ObjectType;
			var alpha = vault.ValueListItemOperations.AddValueListItem( projects.ID, new ValueListItem { Name = "Alpha" } );

			Assert.Equal( contract.ID, MFIdentifierHelper.ResolveClassId( new MFIdentifier( contract.GUID ), vault ) );
			// A semantic alias must resolve to the same class as the GUID.
			Assert.Equal( contract.ID, MFIdentifierHelper.ResolveClassId( new MFIdentifier( "CL.Contract" ), vault ) );
			Assert.Equal( projects.ID, MFIdentifierHelper.ResolveValueListId( new MFIdentifier( projects.GUID ), vault ) );
			Assert.Equal( "Alpha", MFIdentifierHelper.ResolveValueListItem( new MFIdentifier( projects.GUID ), new MFIdentifier( alpha.ItemGUID ), vault ).Name );

			// The GUID is in braces ("B" format) and matches no item, so the lookup throws; this
			// overload takes the value list as an int id.
			var error = Assert.Throws<Exception>( () => MFIdentifierHelper.ResolveValueListItem( projects.ID, new MFIdentifier( Guid.NewGuid().ToString( "B" ) ), vault ) );
			Assert.Contains( "ValueList Item", error.Message );
			// An unknown class alias gives -1 rather than throwing, unlike an unknown value list
			// item.
			Assert.Equal( -1, MFIdentifierHelper.ResolveClassId( new MFIdentifier( "CL.Missing" ), vault ) );
		}

		[Fact]
		public void SharedSettingsAreKeptPerQueueInNamedValueStorage()
		{
			// Set returns true when the value is stored.
			Assert.True( NvsSettingsHelper.Set( vault, "queue.a", "limits", new[] { 1, 2 } ) );

			Assert.Equal( new[] { 1, 2 }, NvsSettingsHelper.Get<int[]>( vault, "queue.a", "limits" ) );
			// The shared settings helper must read what NvsSettingsHelper wrote, so both use the
			// same storage.
			Assert.Equal( new[] { 1, 2 }, SolviVio.MultiserverMode.SharedSettingsHelper.Get<int[]>( vault, "queue.a", "limits", null ) );
			// Settings are kept per queue: "queue.b" has none, so the result is null.
			Assert.Null( NvsSettingsHelper.Get<int[]>( vault, "queue.b", "limits" ) );
			// A missing key gives the supplied default.
			Assert.Equal( 5, NvsSettingsHelper.Get( vault, "queue.a", "missing", 5 ) );
		}

		[Fact]
		public void ServerErrorCodesAreTranslatedToMessages()
		{
			// The code is above int.MaxValue, so it is cast unchecked to the int the lookup takes.
			Assert.Equal( "Not found.", ErrorCodeHelper.LookupErrorCode( unchecked( (int)0x8004000B ) ) );
			// Here the lookup gives a symbolic name rather than a sentence.
			Assert.Equal( "E_MFILES_DUPLICATE_PROPERTYVALUE_X_DESC", ErrorCodeHelper.LookupErrorCode( 14 ) );
		}
	}
}
