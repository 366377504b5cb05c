using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.ExternalObjectTypes;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.Extensibility.Terminologies;
using MFilesAPI;
using SolviVio.Configuration;

namespace CyviRel.Host.Extensibility
{
	/// <summary>
	/// A sample external object type service: each connection serves a table of customers kept in
	/// memory (column 0 the id, column 1 the name), which the vault reads and writes.
	/// </summary>
	[DataContract]
	public class SampleTableSettings { }

	public class SampleObjectTypeService : ExternalObjectTypeService<ExternalObjectTypeConfiguration<SampleTableSettings, ColumnMappingData>>
	{
		/// <summary>
		/// Tables are kept per connection display name across connections and service instances, so
		/// rows written survive reconnects while the process runs.
		/// </summary>
		internal static readonly Dictionary<string, List<string[]>> Tables = new Dictionary<string, List<string[]>>();

		public SampleObjectTypeService( IOperationContext operationContext, VaultApplication vaultApplication )
			: base( operationContext, vaultApplication ) { }

		public override string Name => "Sample data source";

		public override Guid Guid => new Guid( "5b1c0a43-6f6a-4d0e-9a57-8d3f2f3c1e03" );

		public override IExternalObjectTypeConnection OpenConnection( ExternalObjectTypeConfiguration<SampleTableSettings, ColumnMappingData> config, CancellationToken stopToken )
		{
			// Connections without a display name share the table "".
			var name = config.DisplayName ?? "";
			if( !Tables.TryGetValue( name, out var table ) )
				Tables[ name ] = table = new List<string[]> { new[] { "1", "Alpha Ltd" }, new[] { "2", "Beta Inc" } };
			return new SampleTableConnection( config, stopToken, table );
		}
	}

	public class SampleTableConnection : ExternalObjectTypeConnectionBase
	{
		private readonly List<string[]> rows;

		public SampleTableConnection( ExternalObjectTypeConfiguration config, CancellationToken stopToken, List<string[]> rows )
			: base( config, stopToken ) { this.rows = rows; }

		public override List<ColumnDefinition> GetAvailableColumns() => new List<ColumnDefinition>
		{
			new ColumnDefinition { Ordinal = 0, Name = "Id", Type = ColumnType.WChar },
			new ColumnDefinition { Ordinal = 1, Name = "Name", Type = ColumnType.WChar }
		};

		public override IEnumerable<DataItem> GetItems() =>
			this.rows.Select( r => new DataItemSimple( new Dictionary<int, object> { { 0, r[ 0 ] }, { 1, r[ 1 ] } } ) ).ToList();

		public override bool CanInsert() => true;
		public override bool CanReturnIdOnInsert() => true;
		public override bool CanUpdate() => true;
		public override bool CanDelete() => true;

		public override string InsertItem( List<ColumnValue> values, string title )
		{
			// The new id is the highest numeric id plus one: ids 1 and 2 give "3", and an empty
			// table gives "1". Deleting the highest id lets the next insert reuse it. Every id
			// must parse as an int.
			var id = ( this.rows.Select( r => int.Parse( r[ 0 ] ) ).DefaultIfEmpty( 0 ).Max() + 1 ).ToString();
			// Only column 1 supplies the stored name.
			this.rows.Add( new[] { id, (string)values.First( v => v.Definition.Ordinal == 1 ).Value } );
			return id;
		}

		public override void UpdateItem( string extid, List<ColumnValue> values, List<ColumnValue> previousValues ) =>
			this.rows.First( r => r[ 0 ] == extid )[ 1 ] = (string)values.First( v => v.Definition.Ordinal == 1 ).Value;

		/// <summary>
		/// An unknown id removes nothing.
		/// </summary>
		public override void DeleteItem( ColumnValue extid ) => this.rows.RemoveAll( r => r[ 0 ] == (string)extid.Value );

		public override void CloseConnectionImpl() { }
	}

	/// <summary>Settings of a sample provider: the words it looks for in an object's title.</summary>
	[DataContract]
	public class SampleProviderSettings
	{
		[DataMember( Name = "keywords" )]
		[JsonConfEditor( Label = "Keywords" )]
		public List<string> Keywords { get; set; } = new List<string>();
	}

	/// <summary>
	/// A sample intelligence service: its providers suggest, for the "keyword" term, the
	/// configured keywords that the object's title contains.
	/// </summary>
	public class SampleIntelligenceService : IntelligenceService<IntelligenceServiceConfiguration<SampleProviderSettings>>
	{
		public SampleIntelligenceService( IOperationContext operationContext, VaultApplication vaultApplication )
			: base( operationContext, vaultApplication ) { }

		public override string Name => "Sample suggestions";

		public override Guid Guid => new Guid( "5b1c0a43-6f6a-4d0e-9a57-8d3f2f3c1e04" );

		public override IIntelligenceProvider Construct( string instanceName, IntelligenceServiceConfiguration<SampleProviderSettings> configuration, bool hasConfigurationErrors ) =>
			new SampleProvider( instanceName, configuration, !hasConfigurationErrors );

		public override ITerminology GetTerminology( IOperationContext operationContext, string providerId ) =>
			new TerminologyResourceFileJson( new Dictionary<string, string>
				{ { TerminologyResourceFileJson.ConfigurationSettings.FileName, "CyviRel.Extensibility.Framework.Terminologies.DefaultTerminology.json" } } );
	}

	public class SampleProvider : MarshalByRefObject, IIntelligenceProvider
	{
		private readonly IntelligenceServiceConfiguration<SampleProviderSettings> configuration;

		public SampleProvider( string name, IntelligenceServiceConfiguration<SampleProviderSettings> configuration, bool canExtract )
		{
			this.Name = name;
			this.configuration = configuration;
			this.CanExtractMetadata = canExtract;
		}

		public string Name { get; }

		public IntelligenceServiceDeclaration Declaration => this.configuration.Declaration;

		public bool CanExtractMetadata { get; }

		public MetadataResult ExtractMetadata( IOperationContext operationContext, MetadataRequest request )
		{
			// Without existing metadata or a title, the title is "".
			var title = request.ExistingMetadata?.SearchForProperty( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle )?.Value.DisplayValue ?? "";
			var result = new MetadataResult { Service = this.Name };
			// Matching is case-insensitive and by substring. An empty keyword matches every title,
			// and a keyword listed twice gives two suggestions.
			foreach( var keyword in this.configuration.CustomConfiguration.Keywords.Where( k => title.IndexOf( k, StringComparison.OrdinalIgnoreCase ) >= 0 ) )
				result.Suggestions.Add( new TextValueMetadataSuggestion( "keyword", keyword, 1.0 ) );
			return result;
		}
	}

	/// <summary>
	/// A sample object indexer service: its indexer keeps the titles of the objects the server
	/// hands it, and forgets destroyed ones.
	/// </summary>
	public class SampleIndexerService : MarshalByRefObject, IObjectIndexerService
	{
		public string Name => "Sample index";

		public Guid Guid => new Guid( "5b1c0a43-6f6a-4d0e-9a57-8d3f2f3c1e05" );

		/// <summary>
		/// The same indexer serves every read of ObjectIndexers, so its index persists between
		/// calls.
		/// </summary>
		public SampleIndexer Indexer { get; } = new SampleIndexer();

		public ObjectIndexerCollection ObjectIndexers => new ObjectIndexerCollection( new IObjectIndexer[] { this.Indexer } );
	}

	public class SampleIndexer : MarshalByRefObject, IObjectIndexer
	{
		public string Id => "sample-index";

		/// <summary>It indexes titles, so objects without files too.</summary>
		public ObjectIndexerConfiguration Configuration { get; } = new ObjectIndexerConfiguration { IndexObjectsWithNoFiles = true };

		/// <summary>The titles indexed, by object.</summary>
		public SortedDictionary<string, string> Index { get; } = new SortedDictionary<string, string>();

		public void IndexObjects( IOperationContext operationContext, ObjectVersionAndPropertiesOfMultipleObjects objectsToIndex )
		{
			foreach( ObjectVersionAndProperties o in objectsToIndex )
				this.Index[ $"{o.ObjVer.Type}-{o.ObjVer.ID}" ] = o.Properties.SearchForProperty( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle )?.Value.DisplayValue;
		}

		public void IndexDestroyedObjects( IOperationContext operationContext, ObjIDs objectId )
		{
			foreach( ObjID id in objectId )
				this.Index.Remove( $"{id.Type}-{id.ID}" );
		}
	}
}
