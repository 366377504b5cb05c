using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using SolviVio.Configuration;
using Xunit;

namespace CyviRel.Tests.Batch
{
	/// <summary>
	/// Suggestions of an analysis mapped, by the batch action's term mappings, onto values that carry
	/// who set them (AI), why and in which batch, as the set-metadata-with-metadata job writes them.
	/// </summary>
	public class MetadataMappingTests
	{
		readonly Vault vault = HostVault.Create();
		readonly HostApplicationContext context;
		readonly int topics;
		readonly int topicProperty;

		public MetadataMappingTests()
		{
			// A new application guid and no licence; the mapping runs without the application.
			context = new HostApplicationContext( vault, Guid.NewGuid(), "Discovery", null, System.IO.Path.GetTempPath() );
			topics = vault.ValueListOperations.AddValueListAdmin( new ObjTypeAdmin { ObjectType = new ObjType { NameSingular = "Topic", RealObjectType = false } } ).ObjectType.ID;
			foreach( var name in new[] { "Finance", "Legal" } )
				vault.ValueListItemOperations.AddValueListItem( topics, new ValueListItem { Name = name } );
			// Multi-select, so several items fit in one property value.
			topicProperty = vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef
				{ Name = "Topics", DataType = MFDataType.MFDatatypeMultiSelectLookup, BasedOnValueList = true, ValueList = topics } } ).PropertyDef.ID;
		}

		int Item( string name ) => vault.ValueListItemOperations.GetValueListItems( topics ).Cast<ValueListItem>().Single( i => i.Name == name ).ID;

		PropertyValueWithMetadataArray Map( string batchId, params MetadataSuggestion[] suggestions )
		{
			// One mapping: the suggestion term "Topic" goes to the Topics property.
			var action = new BatchAction { PropertyValueMappings = new List<Mapping> { new Mapping { MfProperty = new MFIdentifier( topicProperty ), SuggestionMappingTerm = "Topic" } } };
			var result = new MetadataResult( suggestions );
			// Groups the suggestions by term on the result first; the mapping below reads that
			// same result.
			SuggestionFilteringHelper.GroupSuggestionsByTerm( result, action, vault );
			return new SuggestionMappingHelperWithMetadata().MapPropertyValuesWithMetadata( result, context, batchId, null );
		}

		static VaultReferenceMetadataSuggestion Reference( int item, string reason ) =>
			new VaultReferenceMetadataSuggestion( "Topic", new ObjID { ID = item }, 0.9, false, reason );

		[Fact]
		public void ReferencesToOneMultiSelectPropertyBecomeOneValueMarkedAsSetByAi()
		{
			var batch = Guid.NewGuid();
			// Three references, with Finance twice, become one value holding two lookups.
			var values = Map( batch.ToString(), Reference( Item( "Finance" ), "invoice total" ), Reference( Item( "Legal" ), "signature" ), Reference( Item( "Finance" ), "again" ) );

			var value = Assert.Single( values );
			Assert.Equal( topicProperty, value.PropertyDef );
			var lookups = value.Value.GetValueAsLookups().ToList();
			// Each item once, in no particular order.
			Assert.Equal( new[] { Item( "Finance" ), Item( "Legal" ) }, lookups.Select( l => l.Item ).OrderBy( i => i ) );
			// Every lookup carries SetByType AI and the batch id that was passed in.
			Assert.All( lookups, l => Assert.Equal( MFPropertySetByType.MFPropertySetByTypeAI, l.Metadata.SetByType ) );
			Assert.All( lookups, l => Assert.Equal( batch, l.Metadata.BatchId ) );
			// Each lookup keeps the reason of its own suggestion.
			Assert.Equal( "signature", lookups.Single( l => l.Item == Item( "Legal" ) ).Metadata.Reason );
		}

		[Fact]
		public void ABatchIdThatIsNoGuidStopsTheMapping()
		{
			// The batch id is parsed as a Guid. "batch-7" throws FormatException and no values are
			// returned.
			Assert.Throws<FormatException>( () => Map( "batch-7", Reference( Item( "Legal" ), "signature" ) ) );
		}
	}
}
