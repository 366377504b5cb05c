using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CyviRel.AIVaultAppFramework.VaultApplications;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.Discovery.BatchProcessor;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.Discovery.BatchProcessor.Scenarios;
using CyviRel.Extensibility.Applications;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Newtonsoft.Json;
using SolviVio.Configuration;
using Xunit;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Components.State;
using CyviRel.BatchProcessor.Helpers.Directives;
using CyviRel.Discovery.Helpers;
using SolviVio.Common;

namespace CyviRel.Tests.Batch
{
	/// <summary>
	/// The Discovery application behind its licence check: the task manager, queues and services its
	/// Initialize sets up once the licence passes, a categorization configuration saved as the admin
	/// saves it, and documents whose text names a topic.
	/// </summary>
	public sealed class DiscoveryVault : IDisposable
	{
		/// <summary>
		/// One root for the fixture; every document file of the shared vault is written here.
		/// </summary>
		readonly string root = Path.Combine( Path.GetTempPath(), "discovery-" + Guid.NewGuid().ToString( "N" ) );

		public Vault Vault { get; } = HostVault.Create();
		public CyviRel.Discovery.Application Application { get; } = new CyviRel.Discovery.Application();
		public IOperationContext Operation => new HostOperationContext( Vault );
		public DiscoveryService Service => (DiscoveryService)Application.BatchProcessor;
		public int Topic { get; }
		public int TopicList { get; }

		public DiscoveryVault()
		{
			Directory.CreateDirectory( root );
			var context = new HostApplicationContext( Vault, CyviRel.Discovery.Application.AppGuid, "Discovery", null, root );
			// Initialize throws on the null licence. Record.Exception swallows the throw so the
			// setup can go on by hand.
			Record.Exception( () => Application.Initialize( Operation, context ) );

			// Behind the licence check: what the application's Initialize does once the licence passes.
			const BindingFlags any = BindingFlags.Instance | BindingFlags.NonPublic;
			// These private members are looked up by name. If the base type renames one, GetField
			// or GetMethod returns null and the fixture fails with a NullReferenceException.
			var baseType = typeof( LicensedVaultApplicationWithTaskManager );
			baseType.GetField( "vaultTransactionRunner", any ).SetValue( Application, new CyviRel.AIVaultAppFramework.Helpers.VaultTransactionRunner( Vault, context.Guid.ToString() ) );
			baseType.GetMethod( "InitializeTaskQueueResolver", any ).Invoke( Application, null );
			baseType.GetMethod( "InitializeTaskManager", any ).Invoke( Application, null );
			typeof( CyviRel.Discovery.Application ).GetMethod( "CreateServices", any ).Invoke( Application, new object[] { Operation } );
			baseType.GetMethod( "StartTaskQueueProcessing", any ).Invoke( Application, null );
			// The batch processor starts only after task queue processing is running.
			Application.BatchProcessor.Start( Operation );
			// The server routes the application's own extension method calls to the service they name.
			Vault.ExtensionMethodOperations.ServiceMethodRunner = ( app, service, instance, method, input ) =>
				Application.Services.OfType<IExtensionMethodTarget>().Single( s => ( (IService)s ).Guid.ToString() == service )
					.ExecuteExtensionMethod( Operation, instance, method, input );

			// The Topic list and property are made once for the whole fixture. Tests add their own
			// items through Item.
			TopicList = Vault.ValueListOperations.AddValueListAdmin( new ObjTypeAdmin { ObjectType = new ObjType { NameSingular = "Topic", RealObjectType = false } } ).ObjectType.ID;
			Topic = Vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef
				{ Name = "Topic", DataType = MFDataType.MFDatatypeLookup, BasedOnValueList = true, ValueList = TopicList } } ).PropertyDef.ID;
		}

		public void Dispose()
		{
			Application.PrepareToStop( Operation, null );
			Directory.Delete( root, true );
		}

		/// <summary>The topic of the name, added to the value list when new.</summary>
		public int Item( string name ) =>
			( Vault.ValueListItemOperations.GetValueListItems( TopicList ).Cast<ValueListItem>().SingleOrDefault( i => i.Name == name )
				?? Vault.ValueListItemOperations.AddValueListItem( TopicList, new ValueListItem { Name = name } ) ).ID;

		/// <summary>The documents made so far.</summary>
		public int DocumentCount { get; private set; }

		/// <summary>A one-file document with the text.</summary>
		public ObjVer Document( string title, string text )
		{
			// Counts every document in the shared vault across all tests; the Evaluate test waits
			// on this total.
			DocumentCount++;
			// The file is named after the title, so two documents with the same title would
			// overwrite each other's file.
			var path = Path.Combine( root, title + ".txt" );
			File.WriteAllText( path, text );
			var props = new PropertyValues();
			props.Add( -1, Value( MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, 0 ) );
			props.Add( -1, Value( MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle, MFDataType.MFDatatypeText, title ) );
			// Single-file flag set, matching the one file added below.
			props.Add( -1, Value( MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean, true ) );
			var files = new SourceObjectFiles();
			files.Add( -1, new SourceObjectFile { SourceFilePath = path, Title = title, Extension = "txt" } );
			// Created checked in. The returned version is the one the tests compare later versions
			// against.
			return Vault.ObjectOperations.CreateNewObjectEx( (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, props, files, true, true ).ObjVer;
		}

		static PropertyValue Value( MFBuiltInPropertyDef def, MFDataType type, object value )
		{
			var pv = new PropertyValue { PropertyDef = (int)def };
			pv.Value.SetValue( type, value );
			return pv;
		}

		/// <summary>Adds a configuration and saves a categorization by phrases into it, as the admin does.</summary>
		public string Configure( string name, params (string item, string phrase)[] categories )
		{
			// Built as the admin would save it, with one phrase rule for each category.
			var configuration = new DiscoveryConfiguration
			{
				DisplayName = name,
				Enabled = true,
				Scenario = BatchScenarioType.ScenarioType.CategorizationByPhrases,
				DiscoveryTargetConfiguration = new TargetConfiguration
				{
					ObjectType = ObjectType.Managed,
					VaultIndexingConfiguration = new VaultIndexingConfiguration( VaultObjectRetrievalMechanism.SearchOperations, ExecutionModeType.PauseAfterAnalyzingCurrentBatch )
				},
				ScenarioCategorizationByPhrasesConfiguration = new CategorizationByPhrasesScenarioConfiguration
				{
					TargetPropertyId = new MFIdentifier( Topic ),
					Categories = categories.Select( c => new CategorizationByPhrasesCategory
					{
						DisplayTitle = c.item,
						TargetValueList = new MFIdentifier( TopicList ),
						ValueListItem = new MFIdentifier( Item( c.item ) ),
						PhraseRules = { new CategorizationByPhrasesPhraseRule { DisplayTitle = c.phrase, PhraseString = c.phrase } }
					} ).ToList()
				}
			};
			var instance = Guid.NewGuid().ToString( "N" );
			// The configuration is added first, then saved under the same instance id. Enums are
			// written as names.
			Method( instance, "AddConfiguration", new { } );
			Method( instance, "SaveConfiguration", new { text = JsonConvert.SerializeObject( configuration, new Newtonsoft.Json.Converters.StringEnumConverter() ) } );
			return instance;
		}

		public string Method( string instance, string method, object input ) =>
			Service.ExecuteExtensionMethod( Operation, instance, method, JsonConvert.SerializeObject( input ) );

		/// <summary>
		/// Commands travel through the same extension method, under the name CommandHelper gives
		/// them. A null input is sent as an empty object.
		/// </summary>
		public string Command( string instance, string command, object input = null ) =>
			Method( instance, CommandHelper.GetActionCommand( command ), input ?? new { } );

		/// <summary>The value list item the latest version's Topic names, or null.</summary>
		public int? TopicOf( ObjVer objVer )
		{
			// Reads the latest version, not the one passed in, because analysis writes new
			// versions.
			var props = Vault.ObjectPropertyOperations.GetProperties( Vault.ObjectOperations.GetLatestObjVer( objVer.ObjID, false, true ), true );
			var index = props.IndexOf( Topic );
			// IndexOf returns -1 when the property is absent. Both that case and a NULL value give
			// null.
			return index == -1 || props[ index ].Value.IsNULL() ? (int?)null : props[ index ].Value.GetLookupID();
		}
	}

	/// <summary>
	/// The commands the Discovery dashboard offers. The application keeps one instance model manager
	/// and identifier caches per process, as the server runs one per vault, so the tests share the
	/// vault and run apart from the other Discovery application tests; each test has a configuration
	/// of its own and phrases no other test's documents hold.
	/// </summary>
	[Collection( "Discovery application" )]
	public class DiscoveryCommandTests : IClassFixture<DiscoveryVault>
	{
		readonly DiscoveryVault v;
		/// <summary>
		/// The fixture vault is shared by every test in the class.
		/// </summary>
		public DiscoveryCommandTests( DiscoveryVault v ) { this.v = v; }

		IInstanceModel Model( string instance ) => v.Service.InstanceModelManager.GetInstanceModel( instance );

		/// <summary>
		/// Polls up to 100 times, 200 ms apart, which is about 20 seconds. It returns quietly on
		/// timeout, and the asserts that follow report the failure.
		/// </summary>
		static void Until( Func<bool> done )
		{
			for( var i = 0; i < 100 && !done(); i++ )
				Thread.Sleep( 200 );
		}

		[Fact]
		public void StartWritesTheCategoryOfEachDocumentThatNamesIt()
		{
			var lease = v.Document( "lease", "This lease is signed." );
			var receipt = v.Document( "receipt", "Receipt for the total." );
			var memo = v.Document( "memo", "Lunch at noon." );
			var instance = v.Configure( "Start", ( "Leases", "lease" ), ( "Receipts", "Receipt" ) );

			v.Command( instance, CommandHelper.Commands.Start );
			// Waits for both topics, then for the queue to drain, so no later version lands after
			// the version check.
			Until( () => v.TopicOf( lease ) != null && v.TopicOf( receipt ) != null );
			Until( () => SolviVio.AppTasks.TaskHelper.GetTaskIDs( v.Vault, Model( instance ).ConcurrentQueueId ).Count == 0 );

			// The analysis task runs once: one new version for each document that names a topic.
			Assert.Equal( new[] { lease.Version + 1, receipt.Version + 1, memo.Version },
				new[] { lease, receipt, memo }.Select( d => v.Vault.ObjectOperations.GetLatestObjVer( d.ObjID, false, true ).Version ) );
			// Two metadata changes in the batch: lease and receipt. The memo names no phrase and
			// keeps its version.
			Assert.Equal( v.Item( "Leases" ), v.TopicOf( lease ) );
			Assert.Equal( v.Item( "Receipts" ), v.TopicOf( receipt ) );
			Assert.Null( v.TopicOf( memo ) );
			Assert.Equal( 2, ( (ScenarioState)Model( instance ).State.ScenarioState ).ObjectsMetadataChangedInCurrentBatch );
		}

		[Fact]
		public void EvaluateCountsTheDocumentsAndWritesNothing()
		{
			var tender = v.Document( "tender", "A tender for the works." );
			v.Document( "note", "See you soon." );
			var instance = v.Configure( "Evaluate", ( "Tenders", "tender" ) );

			v.Command( instance, CommandHelper.Commands.Evaluate );
			// The count covers every document in the shared vault, including those from other
			// tests, not just this test's two.
			Until( () => Model( instance ).State.EvaluationState.Count == v.DocumentCount );

			Assert.Equal( v.DocumentCount, Model( instance ).State.EvaluationState.Count );
			// Evaluation writes nothing: the tender keeps no topic.
			Assert.Null( v.TopicOf( tender ) );
		}

		[Fact]
		public void PauseStopsTheRunAndStartResumesIt()
		{
			v.Document( "permit", "This permit is granted." );
			var instance = v.Configure( "Pause", ( "Permits", "permit" ) );
			v.Command( instance, CommandHelper.Commands.Start );
			// Pauses only after the vault search is complete.
			Until( () => Model( instance ).State.ScenarioState.ManagedRetrievalCompletionTime != DateTime.MinValue );

			v.Command( instance, CommandHelper.Commands.Pause );
			// Pausing unregisters the processors asynchronously, so poll for that.
			Until( () => !Model( instance ).AreConcurrentProcessorsRegistered );
			Assert.Equal( RunStateEnum.Paused, Model( instance ).State.RunState );
			Assert.False( Model( instance ).AreConcurrentProcessorsRegistered );

			v.Command( instance, CommandHelper.Commands.Start );
			// Start after a pause registers the processors again before the command returns; no
			// polling is needed.
			Assert.Equal( RunStateEnum.Running, Model( instance ).State.RunState );
			Assert.True( Model( instance ).AreConcurrentProcessorsRegistered );
		}

		[Fact]
		public void StopEndsTheScenario()
		{
			var warranty = v.Document( "warranty", "The warranty covers parts." );
			var instance = v.Configure( "Stop", ( "Warranties", "warranty" ) );
			v.Command( instance, CommandHelper.Commands.Start );
			Until( () => v.TopicOf( warranty ) != null );

			v.Command( instance, CommandHelper.Commands.StopScenario );
			Until( () => !Model( instance ).AreConcurrentProcessorsRegistered );

			Assert.Equal( RunStateEnum.Stopped, Model( instance ).State.RunState );
			// Stop resets StartTime to DateTime.MinValue.
			Assert.Equal( DateTime.MinValue, Model( instance ).State.ScenarioState.StartTime );
			Assert.False( Model( instance ).AreConcurrentProcessorsRegistered );
		}

		[Fact]
		public void RestartRunsTheScenarioAgainOverNewDocuments()
		{
			var policy = v.Document( "policy", "The policy applies." );
			var instance = v.Configure( "Restart", ( "Policies", "policy" ), ( "Quotes", "quote" ) );
			v.Command( instance, CommandHelper.Commands.Start );
			// Restarts only once the first run is registered and has written the policy topic.
			Until( () => v.TopicOf( policy ) != null && Model( instance ).AreConcurrentProcessorsRegistered );

			// The quote is made after the first run has already started.
			var quote = v.Document( "quote", "Our quote for you." );
			v.Command( instance, CommandHelper.Commands.Restart );
			Until( () => v.TopicOf( quote ) != null );

			Assert.Equal( v.Item( "Quotes" ), v.TopicOf( quote ) );
			Assert.Equal( RunStateEnum.Running, Model( instance ).State.RunState );
		}

		[Fact]
		public void AnalyzeObjectWritesTheCategoryOfThatDocumentOnly()
		{
			// Analysis runs on a started scenario, whose search of the vault is over before the documents come.
			var instance = v.Configure( "AnalyzeObject", ( "Deeds", "deed" ) );
			v.Command( instance, CommandHelper.Commands.Start );
			Until( () => Model( instance ).State.ScenarioState.ManagedRetrievalCompletionTime != DateTime.MinValue );
			var deed = v.Document( "deed", "The deed is recorded." );
			var other = v.Document( "deed 2", "Another deed." );

			// The directive names only the deed's ObjVer; it is sent as a JSON string under
			// "data".
			var directive = new AnalyzeObjectDirective { InstanceId = instance, ObjVerString = deed.ObjVerString() };
			v.Command( instance, CommandHelper.Commands.AnalyzeObject, new { data = JsonConvert.SerializeObject( directive ) } );

			Assert.Equal( v.Item( "Deeds" ), v.TopicOf( deed ) );
			// The second document is created after retrieval has finished and is not named by the
			// directive, so it stays without a topic.
			Assert.Null( v.TopicOf( other ) );
		}
	}
}
