using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Discovery.BatchProcessor.Scenarios;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using SolviVio.Configuration;
using Xunit;

namespace CyviRel.Tests.Batch
{
	/// <summary>
	/// The categorization-by-phrases scenario behind the licence check: its executable configuration
	/// compiled by the rule engine and run on an object's file text.
	/// </summary>
	public class CategorizationTests : IDisposable
	{
		/// <summary>
		/// Each test gets its own host vault and temporary root; Dispose deletes the root and all
		/// files written into it.
		/// </summary>
		readonly Vault vault = HostVault.Create();
		readonly string root = Path.Combine( Path.GetTempPath(), "batch-" + Guid.NewGuid().ToString( "N" ) );
		readonly HostApplicationContext context;
		readonly int categoryList;
		readonly int categoryProperty;

		public CategorizationTests()
		{
			Directory.CreateDirectory( root );
			// The licence is null. The scenario is compiled and run directly here, never through
			// the application's Initialize.
			context = new HostApplicationContext( vault, CyviRel.Discovery.Application.AppGuid, "Discovery", null, root );
			// The category list is not a real object type; its items are the values the lookup
			// property can take.
			categoryList = vault.ValueListOperations.AddValueListAdmin( new ObjTypeAdmin { ObjectType = new ObjType { NameSingular = "Category", RealObjectType = false } } ).ObjectType.ID;
			foreach( var name in new[] { "Contract", "Invoice" } )
				vault.ValueListItemOperations.AddValueListItem( categoryList, new ValueListItem { Name = name } );
			categoryProperty = vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef
				{ Name = "Category", DataType = MFDataType.MFDatatypeLookup, BasedOnValueList = true, ValueList = categoryList } } ).PropertyDef.ID;
		}

		public void Dispose() => Directory.Delete( root, true );

		/// <summary>
		/// Builds a category with one phrase rule, case-sensitive by default, in the category list.
		/// </summary>
		CategorizationByPhrasesCategory Category( string item, string phrase, BasePhraseRule.PhraseRule kind = BasePhraseRule.PhraseRule.CaseSensitiveMatch ) =>
			new CategorizationByPhrasesCategory
			{
				TargetValueList = new MFIdentifier( categoryList ),
				ValueListItem = new MFIdentifier( Item( item ) ),
				PhraseRules = { new CategorizationByPhrasesPhraseRule { PhraseString = phrase, PhraseRuleSelection = kind } }
			};

		/// <summary>Runs the scenario on a file with the text and returns the suggested category items.</summary>
		List<int> Suggest( string text, params CategorizationByPhrasesCategory[] categories )
		{
			var scenario = new CategorizationByPhrasesScenarioConfiguration { TargetPropertyId = new MFIdentifier( categoryProperty ), Categories = categories.ToList() };
			var executable = CategorizationByPhrasesExeConfigGenerator.CreateExecutableConfiguration( scenario, vault, null );
			// Compiles the executable configuration into the procedure that Execute runs below.
			var procedure = new InstructionCompiler( vault ).BuildFromParametrizedAnalysisItem( new StaticEnvironment( context ), executable.ParametrizedAnalysisItem, executable.Actions );

			// A fresh file name for each call, so several Suggest calls in one test never share a
			// file.
			var path = Path.Combine( root, Guid.NewGuid().ToString( "N" ) + ".txt" );
			File.WriteAllText( path, text );
			var file = new ObjectFile { Title = "memo", Extension = "txt" };
			var accessor = new CyviRel.BatchProcessor.Helpers.VaultObjectFileAccessor( context, new ObjectVersionAndProperties(), file, false, text );
			var sources = new FileContentSourceCollection { new FileContentSourceWrapper( context, accessor, path ) };
			var request = new MetadataRequestWrapper( new PropertyValues(), sources, 0, new ObjVer(), "" );
			var environment = new RuntimeEnvironment( new CyviRel.Discovery.Application(), new HostOperationContext( vault ), request, executable.Actions );

			var result = procedure.Execute( environment, new List<MfOaBoolExpParser.VariableValueList>() );
			// Only reference suggestions are kept. Their ObjId.ID is the value list item id, which
			// is what Item returns.
			return result.Suggestions.OfType<VaultReferenceMetadataSuggestion>().Select( s => s.ObjId.ID ).ToList();
		}

		/// <summary>
		/// Single throws if the name is missing or appears twice in the list.
		/// </summary>
		int Item( string name ) => vault.ValueListItemOperations.GetValueListItems( categoryList ).Cast<ValueListItem>().Single( i => i.Name == name ).ID;

		[Fact]
		public void AFilePhraseSuggestsItsCategory()
		{
			// The quotation marks are part of the phrase and must appear in the text. "invoice" is
			// absent, so only Contract is suggested.
			var suggested = Suggest( "This \"contract\" is signed.", Category( "Contract", "\"contract\"" ), Category( "Invoice", "invoice" ) );

			Assert.Equal( new[] { Item( "Contract" ) }, suggested );
		}

		[Fact]
		public void PhraseRulesMatchLiterallyOrAsPatternsAndCanBeNegated()
		{
			// A literal phrase is case-sensitive; a regular expression with a backslash reaches the matcher intact.
			Assert.Empty( Suggest( "This CONTRACT is signed.", Category( "Contract", "contract" ) ) );
			// The verbatim string keeps the backslashes, so the pattern matches "no. 4711".
			Assert.Equal( new[] { Item( "Invoice" ) }, Suggest( "Invoice no. 4711", Category( "Invoice", @"no\. \d+", BasePhraseRule.PhraseRule.RegexMatch ) ) );

			// A negated rule suggests the category only when the phrase is absent.
			var notAnInvoice = Category( "Contract", "invoice" );
			// Inverts the rule: the category is suggested when "invoice" does not occur.
			notAnInvoice.PhraseRules[ 0 ].ApplyNotOperator = true;
			Assert.Equal( new[] { Item( "Contract" ) }, Suggest( "Terms of the agreement", notAnInvoice ) );
			Assert.Empty( Suggest( "Terms of the invoice", notAnInvoice ) );
		}

		[Fact]
		public void DisabledCategoriesSuggestNothingAndCategoriesMustShareTheirValueList()
		{
			var disabled = Category( "Contract", "contract" );
			// A disabled category yields no suggestion even though its phrase is in the text.
			disabled.Enabled = false;
			Assert.Empty( Suggest( "This contract is signed.", disabled ) );

			var otherList = vault.ValueListOperations.AddValueListAdmin( new ObjTypeAdmin { ObjectType = new ObjType { NameSingular = "Other", RealObjectType = false } } ).ObjectType.ID;
			var other = vault.ValueListItemOperations.AddValueListItem( otherList, new ValueListItem { Name = "Other" } );
			var elsewhere = new CategorizationByPhrasesCategory
			{
				TargetValueList = new MFIdentifier( otherList ),
				ValueListItem = new MFIdentifier( other.ID ),
				PhraseRules = { new CategorizationByPhrasesPhraseRule { PhraseString = "x" } }
			};
			// Categories of one property drawn from two value lists make the whole run throw,
			// rather than suggest from either list.
			Assert.Throws<CyviRel.Discovery.BatchProcessor.BatchProcessorException>( () => Suggest( "x", Category( "Contract", "contract" ), elsewhere ) );
		}
	}
}
