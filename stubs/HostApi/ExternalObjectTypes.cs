// Stands in for the document server's API: the external (data source) side of object types —
// the connection string, the statements and the column mappings an object type keeps.
namespace MFilesAPI
{
	public partial class ObjType
	{
		public bool DisableExternalConnection { get; set; }
	}

	public partial class ObjTypeAdmin
	{
		public string ConnectionString { get; set; } = "";
		public string SelectStatement { get; set; } = "";
		public string SelectStatementOneRecord { get; set; } = "";
		public string SelectExtIDStatement { get; set; } = "";
		public string InsertIntoStatement { get; set; } = "";
		public string UpdateStatement { get; set; } = "";
		public string DeleteStatement { get; set; } = "";
		public ObjTypeColumnMappings ColumnMappings { get; set; } = new ObjTypeColumnMappings();
	}

	/// <summary>Maps one column of the data source to a property of the object type.</summary>
	public partial class ObjTypeColumnMapping
	{
		public int ObjectType { get; set; }
		public int Ordinal { get; set; }
		public string SourceField { get; set; } = "";
		public short Type { get; set; }
		public int TargetPropertyDef { get; set; }
		public bool PartOfInsert { get; set; }
		public bool PartOfUpdate { get; set; }
	}

	public partial class ObjTypeColumnMappingClass : ObjTypeColumnMapping { }

	public partial class ObjTypeColumnMappings : ApiCollection<ObjTypeColumnMapping> { }

	public partial class ObjTypeColumnMappingsClass : ObjTypeColumnMappings { }
}
