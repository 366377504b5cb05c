using System;
using System.Linq;
using System.Threading;
using CyviRel.Host.Vaf;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolviVio;
using SolviVio.AppTasks;
using SolviVio.Common;
using Xunit;

namespace Vaf.Tests.Runtime
{
	/// <summary>The sample application loaded into a fresh vault, as the host's start does.</summary>
	public sealed class LoadedApplication : IDisposable
	{
		public LoadedApplication()
		{
			this.Server = new VafServer( VafServer.CreateVault() );
			this.Application = new SampleVaultApplication();
			this.Server.Load( this.Application );
		}

		public VafServer Server { get; }
		public SampleVaultApplication Application { get; }
		public Vault Vault => this.Server.Vault;
		/// <summary>
		/// The host prefix plus the application GUID in "N" form, meaning 32 hex digits with no
		/// hyphens.
		/// </summary>
		public string DomainId => "CyviRel.Host.Vaf." + SolviVio.Common.ApplicationDefinition.Guid.ToString( "N" );

		public string Admin( string command, string argument = null )
		{
			// The request is a JSON array ["AdminConfigurationRequest", domain, command], with the
			// argument appended only when one is given.
			var parts = new[] { "AdminConfigurationRequest", this.DomainId, command }.Concat( argument == null ? new string[ 0 ] : new[] { argument } );
			return this.Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod(
				this.Application.GetVaultExtensionMethodEventHandlerProxyName(), JsonConvert.SerializeObject( parts ) );
		}

		public ObjectVersionAndProperties Create( string title )
		{
			var values = new MFPropertyValuesBuilder( this.Vault ).SetTitle( title ).Values;
			// Object type 0 with only a title, no files, not single-file, and checked in.
			return this.Vault.ObjectOperations.CreateNewObjectEx( 0, values, null, false, true );
		}

		public int Id( Type type, string alias ) => this.Vault.ResolveID( type, alias );

		public void Dispose()
		{
			// Journal is static and shared by every test, so it is cleared after unloading to keep
			// one test's entries from satisfying the next.
			this.Server.Unload();
			SampleVaultApplication.Journal.Clear();
		}
	}

	/// <summary>
	/// Test classes in one xUnit collection run one after another, not in parallel. They share
	/// static state: Journal, LogManager.Current and the working directory.
	/// </summary>
	[CollectionDefinition( "vault application" )]
	public class VaultApplicationCollection { }

	[Collection( "vault application" )]
	public class VaultApplicationTests
	{
		[Fact]
		public void CreatingAnObjectFiresTheRegisteredEventHandler()
		{
			using( var app = new LoadedApplication() )
			{
				var created = app.Create( "First memo" );
				// With no saved configuration, the creation handler writes "stamped".
				var stamp = app.Vault.ObjectPropertyOperations.GetProperty( created.ObjVer, app.Id( typeof( PropertyDef ), "PD.Stamp" ) );
				Assert.Equal( "stamped", stamp.Value.DisplayValue );
				Assert.Contains( "created First memo", SampleVaultApplication.Journal );
			}
		}

		[Fact]
		public void EventHandlersWithAClassFilterRunOnlyForThatClass()
		{
			using( var app = new LoadedApplication() )
			{
				// Only this object gets class "CL.Memo"; Create sets no class.
				var memo = new MFPropertyValuesBuilder( app.Vault ).SetClass( "CL.Memo" ).SetTitle( "Classed" ).Values;
				app.Vault.ObjectOperations.CreateNewObjectEx( 0, memo, null, false, true );
				app.Create( "Unclassed" );
				Assert.Contains( "memo Classed", SampleVaultApplication.Journal );
				Assert.DoesNotContain( "memo Unclassed", SampleVaultApplication.Journal );
				Assert.Contains( "created Unclassed", SampleVaultApplication.Journal );
			}
		}

		[Fact]
		public void VaultExtensionMethodsReachTheirMethodAndUnknownOnesFail()
		{
			using( var app = new LoadedApplication() )
			{
				Assert.Equal( "echo: hello", app.Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod( "Sample.Echo", "hello" ) );
				Assert.ThrowsAny<Exception>( () => app.Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod( "Sample.Missing", "x" ) );
			}
		}

		[Fact]
		public void ConfigurationIsSavedThroughAdminRequestsWithTheSecretRedacted()
		{
			using( var app = new LoadedApplication() )
			{
				app.Admin( "SaveConfiguration", "{\"StampProperty\":\"PD.Stamp\",\"StampText\":\"checked\",\"ApiKey\":\"s3cret\"}" );
				var shown = JObject.Parse( app.Admin( "GetConfiguration" ) );
				Assert.Equal( "checked", (string)shown[ "StampText" ] );
				// The secret is redacted in what GetConfiguration returns.
				Assert.NotEqual( "s3cret", (string)shown[ "ApiKey" ] );

				// The saved configuration is in force for the next event.
				var created = app.Create( "Second memo" );
				Assert.Equal( "checked", app.Vault.ObjectPropertyOperations.GetProperty( created.ObjVer, app.Id( typeof( PropertyDef ), "PD.Stamp" ) ).Value.DisplayValue );

				// Saving the redacted text back keeps the stored secret.
				app.Admin( "SaveConfiguration", shown.ToString() );
				// The configuration is stored as the named value "configuration", under the
				// application type's full name.
				var stored = app.Vault.NamedValueStorageOperations.GetNamedValues( MFNamedValueType.MFConfigurationValue, app.Application.GetType().FullName );
				Assert.Equal( "s3cret", (string)JObject.Parse( (string)stored[ "configuration" ] )[ "ApiKey" ] );
			}
		}

		[Fact]
		public void TheApplicationLogsToTheFileTargetOfItsSavedConfiguration()
		{
			var folder = System.IO.Path.Combine( System.IO.Path.GetTempPath(), "vaf-app-log-" + Guid.NewGuid().ToString( "N" ) );
			try
			{
				using( var app = new LoadedApplication() )
				{
					// The logging section sits inside the application's configuration, with member
					// names as in NLogLoggingConfiguration.
					var configuration = new JObject
					{
						[ "StampText" ] = "logged",
						[ "Logging" ] = new JObject
						{
							[ "Enabled" ] = true,
							[ "FileTargetConfigurations" ] = new JArray( new JObject
							{
								[ "Name" ] = "app",
								[ "Enabled" ] = true,
								[ "MinimumLogLevel" ] = "Info",
								[ "FolderName" ] = folder,
								[ "FileName" ] = "app.log"
							} )
						}
					};
					app.Admin( "SaveConfiguration", configuration.ToString() );
					app.Create( "Logged memo" );
					// Shut down before the log files are read.
					SolviVio.Configuration.Logging.LogManager.Current.Shutdown();
				}
				var files = System.IO.Directory.GetFiles( folder, "*", System.IO.SearchOption.AllDirectories );
				// The stamping handler logs "Stamping" followed by the object's title.
				Assert.Contains( "Stamping Logged memo", string.Join( "\n", files.Select( System.IO.File.ReadAllText ) ) );
			}
			finally
			{
				// The log manager is global; resetting it keeps later tests from logging into a
				// deleted folder.
				SolviVio.Configuration.Logging.LogManager.Current = null;
				if( System.IO.Directory.Exists( folder ) )
					System.IO.Directory.Delete( folder, true );
			}
		}

		[Fact]
		public void MalformedConfigurationIsRefusedAndTheStoredOneStays()
		{
			using( var app = new LoadedApplication() )
			{
				app.Admin( "SaveConfiguration", "{\"StampText\":\"kept\"}" );
				Assert.ThrowsAny<Exception>( () => app.Admin( "SaveConfiguration", "{ not json" ) );
				Assert.Equal( "kept", (string)JObject.Parse( app.Admin( "GetConfiguration" ) )[ "StampText" ] );
			}
		}

		[Fact]
		public void AdminTreeShowsTheApplicationsDomainDashboardAndCommands()
		{
			using( var app = new LoadedApplication() )
			{
				var domain = JObject.Parse( app.Admin( "GetDomain" ) );
				Assert.Equal( "Sample vault application", (string)domain[ "displayName" ] );
				Assert.Contains( "Sample vault application", app.Admin( "GetDashboard" ) );

				// The application's own command is listed and runs.
				Assert.Contains( "Sample.CountStamped", app.Admin( "GetCommands" ) );
				app.Create( "Counted" );
				// The vault is fresh, so the one object created here is the only one counted.
				Assert.Contains( "1 objects stamped", app.Admin( "Sample.CountStamped" ) );
			}
		}

		[Fact]
		public void TheSchemaDescribesTheLoggingCategories()
		{
			using( var app = new LoadedApplication() )
			{
				var schema = app.Admin( "GetSchema" );
				// The schema comes back as JSON text, so its newline shows up as the escape "\n".
				Assert.Contains( "Loggers:\\n- SolviVio.AppTasks.*", schema );
			}
		}

		[Fact]
		public void TheStatusSummaryReportsAnInvalidConfiguration()
		{
			using( var app = new LoadedApplication() )
			{
				// An alias that resolves to nothing is saved without error but is reported by the
				// status summary.
				app.Admin( "SaveConfiguration", "{\"StampProperty\":\"PD.Nowhere\"}" );
				Assert.Equal( "Error", (string)JObject.Parse( app.Admin( "GetStatus" ) )[ "status" ] );
			}
		}

		[Fact]
		public void StateConditionsAndActionsRunForTheirState()
		{
			using( var app = new LoadedApplication() )
			{
				var stateId = app.Id( typeof( State ), "ST.Approved" );
				var stamped = app.Create( "Stamped" );
				// A new environment for each call keeps the state and object of one call from
				// carrying over to the next.
				var env = app.Server.NewEnvironment( MFEventHandlerType.MFEventHandlerNone );
				env.StateID = stateId;
				env.ObjVer = stamped.ObjVer;
				Assert.True( app.Application.EvaluateStatePreConditions( env ).ConditionsOK );

				var unstamped = app.Create( "Unstamped" );
				app.Vault.ObjectPropertyOperations.RemoveProperty( unstamped.ObjVer, app.Id( typeof( PropertyDef ), "PD.Stamp" ) );
				env = app.Server.NewEnvironment( MFEventHandlerType.MFEventHandlerNone );
				env.StateID = stateId;
				env.ObjVer = unstamped.ObjVer;
				Assert.False( app.Application.EvaluateStatePreConditions( env ).ConditionsOK );

				env = app.Server.NewEnvironment( MFEventHandlerType.MFEventHandlerNone );
				env.StateID = stateId;
				env.ObjVer = stamped.ObjVer;
				app.Application.RunStateAction( env );
				Assert.Contains( "approved Stamped", SampleVaultApplication.Journal );
			}
		}

		[Fact]
		public void PropertyValidationAndAutomaticNumbering()
		{
			using( var app = new LoadedApplication() )
			{
				var created = app.Create( "Numbered" );
				var stampDef = app.Vault.PropertyDefOperations.GetPropertyDef( app.Id( typeof( PropertyDef ), "PD.Stamp" ) );
				var env = app.Server.NewEnvironment( MFEventHandlerType.MFEventHandlerNone );
				env.ObjVer = created.ObjVer;
				env.PropertyDefinition = stampDef;
				// A property value with nothing set is empty, which the stamp's validation
				// refuses.
				env.PropertyValue = new PropertyValue { PropertyDef = stampDef.ID };
				var validation = app.Application.ValidatePropertyValue( env );
				Assert.False( validation.ValidationOK );
				Assert.Equal( "The stamp cannot be empty.", validation.Message );

				var numberDef = app.Vault.PropertyDefOperations.GetPropertyDef( app.Id( typeof( PropertyDef ), "PD.Number" ) );
				var last = new TypedValue();
				// The last used number is 4, so the next one is 5.
				last.SetValue( MFDataType.MFDatatypeInteger, 4 );
				env = app.Server.NewEnvironment( MFEventHandlerType.MFEventHandlerNone );
				env.ObjVer = created.ObjVer;
				env.PropertyDefinition = numberDef;
				env.LastUsed = last;
				Assert.Equal( 5, app.Application.GetPropertyAutomaticNumber( env ).Value );
			}
		}

		[Fact]
		public void QueuedTasksAreProcessed()
		{
			using( var app = new LoadedApplication() )
			{
				// The extension method returns the ID of the task it queued.
				var taskId = app.Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod( "Sample.Queue", "" );
				app.Application.TaskManager.Poll( true );
				Assert.True( SpinWait.SpinUntil( () => TaskHelper.GetTask( app.Vault, taskId ).State == MFTaskState.MFTaskStateCompleted, TimeSpan.FromSeconds( 10 ) ) );
				Assert.Contains( SampleVaultApplication.Journal, l => l.StartsWith( "task " + taskId + " processed" ) );
			}
		}

		[Fact]
		public void TasksAreRetriedOrFailedAsTheirProcessorsSay()
		{
			using( var app = new LoadedApplication() )
			{
				var manager = app.Application.TaskManager;
				// Sample.Flaky completes on its third attempt, while Sample.Fail ends in the
				// failed state.
				var flaky = manager.AddTask( app.Vault, SampleVaultApplication.QueueId, "Sample.Flaky" );
				var failing = manager.AddTask( app.Vault, SampleVaultApplication.QueueId, "Sample.Fail" );
				manager.Poll( true );
				manager.Poll( true );
				Assert.True( SpinWait.SpinUntil( () => TaskHelper.GetTask( app.Vault, flaky ).State == MFTaskState.MFTaskStateCompleted
					&& TaskHelper.GetTask( app.Vault, failing ).State == MFTaskState.MFTaskStateFailed, TimeSpan.FromSeconds( 10 ) ) );
				Assert.Contains( $"flaky task {flaky} done after 3 attempts", SampleVaultApplication.Journal );
			}
		}

		[Fact]
		public void BroadcastsReachTheirProcessor()
		{
			using( var app = new LoadedApplication() )
			{
				app.Application.TaskManager.SendBroadcast( app.Vault, "Sample.Hello" );
				app.Application.TaskManager.Poll( true );
				// The count of 1 shows the broadcast was received exactly once.
				Assert.True( SpinWait.SpinUntil( () => SampleVaultApplication.Journal.Contains( "broadcast received: 1" ), TimeSpan.FromSeconds( 10 ) ) );
			}
		}

		[Fact]
		public void MetadataCacheResolvesAliasesAndIsKeptFreshByGroupEvents()
		{
			using( var app = new LoadedApplication() )
			{
				var cache = SolviVio.MetadataCache.MetadataStructureCache.GetVaultCache( app.Vault );
				var stamp = app.Vault.PropertyDefOperations.GetPropertyDef( app.Id( typeof( PropertyDef ), "PD.Stamp" ) );
				Assert.Equal( stamp.ID, cache.GetPropertyDefIdByAlias( app.Vault, "PD.Stamp" ) );
				Assert.Equal( stamp.ID, cache.GetPropertyDefIdByGuid( app.Vault, stamp.GUID ) );

				// Both aliases are unknown at first; the cache keeps that answer.
				Assert.Equal( -1, cache.GetUserGroupIdByAlias( app.Vault, "UG.Silent" ) );
				Assert.Equal( -1, cache.GetUserGroupIdByAlias( app.Vault, "UG.Reviewers" ) );

				// A group added without its event stays unknown to the cache; the event makes it known.
				app.Vault.UserGroupOperations.AddUserGroupAdmin( new UserGroupAdmin { UserGroup = new UserGroup { Name = "Silent" }, SemanticAliases = new SemanticAliases { Value = "UG.Silent" } } );
				Assert.Equal( -1, cache.GetUserGroupIdByAlias( app.Vault, "UG.Silent" ) );
				// The server raises the group event here, and that event updates the cache.
				var reviewers = app.Server.CreateUserGroup( "Reviewers", "UG.Reviewers" );
				Assert.Equal( reviewers.UserGroup.ID, cache.GetUserGroupIdByAlias( app.Vault, "UG.Reviewers" ) );
			}
		}

		[Fact]
		public void PropertyValueAndSearchBuildersWorkOnTheVault()
		{
			using( var app = new LoadedApplication() )
			{
				var values = new MFPropertyValuesBuilder( app.Vault )
					.SetTitle( "Built" )
					.Add( "PD.Number", MFDataType.MFDatatypeInteger, 7 )
					.Values;
				app.Vault.ObjectOperations.CreateNewObjectEx( 0, values, null, false, true );
				app.Create( "Other" );

				// "Other" has no PD.Number, so only "Built" matches 7.
				var found = new MFSearchBuilder( app.Vault ).Property( "PD.Number", MFDataType.MFDatatypeInteger, 7 ).FindEx();
				Assert.Equal( new[] { "Built" }, found.Select( o => o.Title ).ToArray() );
			}
		}

		[Fact]
		public void PropertyNotMissingFindsTheObjectsHavingTheProperty()
		{
			using( var app = new LoadedApplication() )
			{
				app.Create( "Stamped" );
				var unstamped = app.Create( "Unstamped" );
				app.Vault.ObjectPropertyOperations.RemoveProperty( unstamped.ObjVer, app.Id( typeof( PropertyDef ), "PD.Stamp" ) );

				var found = new MFSearchBuilder( app.Vault ).PropertyNotMissing( "PD.Stamp" ).FindEx();
				Assert.Equal( new[] { "Stamped" }, found.Select( o => o.Title ).ToArray() );

				// An integer property: every value counts, odd ones and zero included.
				foreach( var n in new[] { 0, 1, 2, 3 } )
					app.Vault.ObjectOperations.CreateNewObjectEx( 0, new MFPropertyValuesBuilder( app.Vault ).SetTitle( "n" + n ).Add( "PD.Number", MFDataType.MFDatatypeInteger, n ).Values, null, false, true );
				var numbered = new MFSearchBuilder( app.Vault ).PropertyNotMissing( "PD.Number" ).FindEx();
				// Titles are sorted because the search order is not asserted.
				Assert.Equal( new[] { "n0", "n1", "n2", "n3" }, numbered.Select( o => o.Title ).OrderBy( t => t ).ToArray() );
			}
		}

		[Fact]
		public void PlaceholderTextIsExpandedFromTheObjectsProperties()
		{
			using( var app = new LoadedApplication() )
			{
				var created = app.Create( "Placeholder memo" );
				// The property is named by its alias. Its value comes from the creation handler,
				// and %OBJTITLE% gives the title.
				var text = new SolviVio.Placeholders.PlaceholderTextEx( "Title: %PROPERTY_{PD.Stamp}% for %OBJTITLE%" )
					.ExpandText( new SolviVio.Placeholders.TemplateContext( app.Vault, new ObjVerEx( app.Vault, created.ObjVer ) ) );
				Assert.Equal( "Title: stamped for Placeholder memo", text );
			}
		}
	}
}
