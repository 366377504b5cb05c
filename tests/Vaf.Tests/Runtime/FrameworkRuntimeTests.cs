using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Host.Vaf;
using CyviRel.Host.Vaf.Modular;
using MFilesAPI;
using SolviVio;
using SolviVio.Common;
using SolviVio.Core;
using Xunit;
using EventHandler = MFilesAPI.EventHandler;

namespace Vaf.Tests.Runtime
{
	[Collection( "vault application" )]
	public class FrameworkRuntimeTests
	{
		[Fact]
		public void RestoringTheOrderKeepsHandlersThatShareADescription()
		{
			// Two handlers share the empty description, so restoring must neither drop nor merge
			// them. "App." marks this application's handlers.
			var handlers = new[] { "", "", "Other.Lower", "App.Handler" }
				.Select( d => new EventHandler { EventType = MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize, Description = d } ).ToList();
			var priority = new EventHandlerExecutionOrderPreserver.EventHandlerPriority
			{
				Type = MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize,
				LowerPriority = new List<string> { "Other.Lower" }
			};

			Assert.True( new EventHandlerExecutionOrderPreserver().RestorePriority( priority, "App.", handlers, out var sorted ) );
			// The handlers that match nothing keep their places, and the "App." handler moves
			// ahead of the one listed as lower priority.
			Assert.Equal( new[] { "", "", "App.Handler", "Other.Lower" }, sorted.Select( h => h.Description ) );
		}

		[Fact]
		public void EqualMultiSelectLookupValuesAreFoundAsDuplicates()
		{
			// Builds a multi-select lookup of object type 0 items in the order given.
			TypedValue Value( params int[] items )
			{
				var lookups = new Lookups();
				foreach( var item in items )
					lookups.Add( -1, new Lookup { ObjectType = 0, Item = item } );
				var value = new TypedValue();
				value.SetValueToMultiSelectLookup( lookups );
				return value;
			}

			// Item order does not count: {1,2} equals {2,1}, so Distinct leaves one value.
			Assert.Single( new[] { Value( 1, 2 ), Value( 2, 1 ) }.Distinct( new TypedValueEqualityComparer() ) );
		}

		[Fact]
		public void AHandlerForDocumentsOrCollectionsRunsForADocument()
		{
			// Object type 0 is the document type, which the document-or-collection filter has to
			// match.
			var server = new VafServer( VafServer.CreateVault() );
			var document = server.Vault.ObjectOperations.CreateNewObjectEx( 0, new MFPropertyValuesBuilder( server.Vault ).SetTitle( "Memo" ).Values, null, false, true );
			var attribute = new EventHandlerAttribute( MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize )
			{
				ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocumentOrDocumentCollection
			};
			var env = new EventHandlerEnvironment { Type = MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize, Vault = server.Vault, ObjVerExternal = document.ObjVer };

			Assert.True( attribute.MatchesEnvironment( env ) );
		}

		[Fact]
		public void TheFolderModuleIsFoundWhileTheWorkingDirectoryIsElsewhere()
		{
			var server = new VafServer( VafServer.CreateVault() );
			var application = new SampleModularApplication();
			server.Load( application );
			// Module discovery must not depend on the working directory. It is process-wide, so it
			// is restored in finally for the other tests in the collection.
			var folder = Environment.CurrentDirectory;
			Environment.CurrentDirectory = Path.GetTempPath();
			try
			{
				var modules = application.ModuleLoader.LoadModules( server.Vault, false );
				Assert.Contains( modules, m => m.GetConfigKey() == "Sample.FolderModule" );
			}
			finally
			{
				Environment.CurrentDirectory = folder;
				server.Unload();
			}
		}
	}
}
