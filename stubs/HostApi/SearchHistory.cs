// Stands in for the document server's API members that searching a user's object history calls
// (namespace MFilesAPI): counting search hits, the found versions as a collection, the object a
// lookup points at, an object ID in JSON form, and whether a property can be searched by.
using System.Text;

namespace MFilesAPI
{
	public partial class VaultObjectSearchOperations
	{
		/// <summary>The number of objects meeting all conditions.</summary>
		public virtual int GetObjectCountInSearch( SearchConditions searchConditions, MFSearchFlags searchFlags ) =>
			SearchForObjectsByConditionsEx( searchConditions, searchFlags, false ).Count;
	}

	public partial class ObjectSearchResults
	{
		public ObjectVersions ObjectVersions => GetAsObjectVersions();
	}

	public partial class ObjectVersions
	{
		public ObjVers GetAsObjVers()
		{
			var r = new ObjVers();
			foreach( var o in items )
				r.Add( -1, o.ObjVer.Clone() );
			return r;
		}
	}

	public partial class Lookup
	{
		/// <summary>The object version the lookup points at (the latest when the lookup names no version).</summary>
		public ObjVer GetAsObjVer() => new ObjVer { Type = ObjectType, ID = Item, Version = Version };
	}

	public partial class ObjID
	{
		public string ToJSON()
		{
			var sb = new StringBuilder();
			sb.Append( "{\"Type\":" ).Append( Type ).Append( ",\"ID\":" ).Append( ID );
			sb.Append( ",\"ExternalRepositoryName\":" ).Append( Quote( ExternalRepositoryName ) );
			sb.Append( ",\"ExternalRepositoryObjectID\":" ).Append( Quote( ExternalRepositoryObjectID ) ).Append( "}" );
			return sb.ToString();
		}

		private static string Quote( string s )
		{
			var sb = new StringBuilder( "\"" );
			foreach( var c in s ?? "" )
			{
				if( c == '"' || c == '\\' ) sb.Append( '\\' ).Append( c );
				else if( c < ' ' ) sb.Append( "\\u" ).Append( ( (int)c ).ToString( "x4" ) );
				else sb.Append( c );
			}
			return sb.Append( '"' ).ToString();
		}
	}

	public partial class PropertyDef
	{
		public bool ObjectsSearchableByThisProperty { get; set; } = true;
	}
}
