// Stands in for the value types of the document server's API (namespace MFilesAPI): typed values,
// lookups, object and version identities, named values and the 1-based collections of the API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MFilesAPI
{
	/// <summary>A 1-based collection as the API's collections are.</summary>
	public partial class ApiCollection<T> : IEnumerable<T>, IEnumerable
	{
		protected readonly List<T> items = new List<T>();

		public int Count => items.Count;

		public virtual T this[ int index ]
		{
			get { return items[ index - 1 ]; }
			set { items[ index - 1 ] = value; }
		}

		/// <summary>Adds an item at the 1-based index; -1 appends.</summary>
		public void Add( int index, T item )
		{
			if( index < 0 || index > items.Count )
				items.Add( item );
			else
				items.Insert( Math.Max( index - 1, 0 ), item );
		}

		public void Remove( int index ) => items.RemoveAt( index - 1 );

		public void RemoveAll() => items.Clear();

		public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
	}

	public partial class Strings : ApiCollection<string>
	{
		public int IndexOf( string value ) { var i = items.IndexOf( value ); return i < 0 ? -1 : i + 1; }
	}

	public partial class StringsClass : Strings { }

	public partial class IDs : ApiCollection<int>
	{
		public int IndexOf( int value ) { var i = items.IndexOf( value ); return i < 0 ? -1 : i + 1; }
	}

	public partial class IDsClass : IDs { }

	/// <summary>A point in time in UTC, in parts as the API keeps it (Fraction in nanoseconds).</summary>
	public partial class Timestamp
	{
		public uint Year { get; set; } = 1601;
		public uint Month { get; set; } = 1;
		public uint Day { get; set; } = 1;
		public uint Hour { get; set; }
		public uint Minute { get; set; }
		public uint Second { get; set; }
		public uint Fraction { get; set; }

		public DateTime UtcValue
		{
			get { return new DateTime( (int)Year, (int)Month, (int)Day, (int)Hour, (int)Minute, (int)Second, DateTimeKind.Utc ).AddTicks( Fraction / 100 ); }
			set
			{
				var v = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
				Year = (uint)v.Year; Month = (uint)v.Month; Day = (uint)v.Day;
				Hour = (uint)v.Hour; Minute = (uint)v.Minute; Second = (uint)v.Second;
				Fraction = (uint)( ( v.Ticks % TimeSpan.TicksPerSecond ) * 100 );
			}
		}

		public DateTime GetValue() => UtcValue;
		public void SetValue( DateTime value ) => UtcValue = value;
		public DateTime UtcToLocalTime() => UtcValue.ToLocalTime();
	}

	public partial class TimestampClass : Timestamp { }

	public partial class ObjID : IObjID
	{
		public int Type { get; set; }
		public int ID { get; set; }

		public string ExternalRepositoryName { get; set; } = "";
		public string ExternalRepositoryObjectID { get; set; } = "";

		/// <summary>True when the ID names an object in an external repository not managed by the vault.</summary>
		public bool IsUnmanaged() => !string.IsNullOrEmpty( ExternalRepositoryName );

		public void SetIDs( int objType, int id ) { Type = objType; ID = id; }

		public ObjID Clone() => new ObjID { Type = Type, ID = ID };

		public override string ToString() => Type + "-" + ID;
	}

	public partial class ObjIDClass : ObjID { }

	public partial class ObjVer : IObjVer
	{
		public int Type { get; set; }
		public int ID { get; set; }
		public int Version { get; set; } = -1;

		public ObjID ObjID => new ObjID { Type = Type, ID = ID, ExternalRepositoryName = ExternalRepositoryName, ExternalRepositoryObjectID = ExternalRepositoryObjectID };

		public void SetIDs( int objType, int id, int version ) { Type = objType; ID = id; Version = version; }

		public void SetObjIDAndVersion( ObjID objID, int version ) { Type = objID.Type; ID = objID.ID; Version = version; }

		public ObjVer Clone() => new ObjVer { Type = Type, ID = ID, Version = Version };

		public override string ToString() => Type + "-" + ID + "-" + Version;
	}

	public partial class ObjVerClass : ObjVer { }

	public partial class ObjVers : ApiCollection<ObjVer> { }

	public partial class ObjVersClass : ObjVers { }

	public partial class ObjIDs : ApiCollection<ObjID> { }

	public partial class ObjIDsClass : ObjIDs { }

	public partial class FileVer
	{
		public int ID { get; set; }
		public int Version { get; set; } = -1;

		public void SetIDs( int id, int version ) { ID = id; Version = version; }
	}

	public partial class FileVerClass : FileVer { }

	public partial class ObjOrFileVer
	{
		public ObjVer ObjVer { get; set; } = new ObjVer();
		public FileVer FileVer { get; set; } = new FileVer();
		public bool IsFile => FileVer != null && FileVer.ID > 0;
	}

	public partial class ObjOrFileVerClass : ObjOrFileVer { }

	public partial class Lookup : ILookup
	{
		public int Item { get; set; }
		public int ObjectType { get; set; }
		public int Version { get; set; } = -1;
		public string DisplayValue { get; set; } = "";
		public string DisplayID { get; set; } = "";
		public bool DisplayIDAvailable => !string.IsNullOrEmpty( DisplayID );
		public bool Deleted { get; set; }
		public bool Hidden { get; set; }
		public string ItemGUID { get; set; } = "";
		public MFSpecialObjectFlag ObjectFlags { get; set; }

		public string ExternalRepositoryName { get; set; } = "";
		public string ExternalRepositoryObjectID { get; set; } = "";

		/// <summary>True when the lookup points at an object in an external repository not managed by the vault.</summary>
		public bool IsUnmanagedReference() => !string.IsNullOrEmpty( ExternalRepositoryName );

		public string GetFormattedDisplayValue( bool includeDisplayID, bool includeVersion, bool includeDeletedMark ) =>
			DisplayValue + ( includeDisplayID && DisplayIDAvailable ? " (" + DisplayID + ")" : "" ) +
			( includeVersion && Version >= 0 ? " v" + Version : "" ) + ( includeDeletedMark && Deleted ? " (deleted)" : "" );

		public Lookup Clone() => (Lookup)MemberwiseClone();
	}

	public partial class LookupClass : Lookup { }

	public partial class Lookups : ApiCollection<Lookup>, ILookups
	{
		public int GetLookupIndexByItem( int item )
		{
			var i = items.FindIndex( l => l.Item == item );
			return i < 0 ? -1 : i + 1;
		}

		public Lookups Clone()
		{
			var c = new Lookups();
			foreach( var l in items )
				c.Add( -1, l.Clone() );
			return c;
		}
	}

	public partial class LookupsClass : Lookups { }

	/// <summary>A value of a given data type, as kept in properties and search conditions.</summary>
	public partial class TypedValue : ITypedValue
	{
		private object value;
		private Lookups lookups;

		public MFDataType DataType { get; private set; } = MFDataType.MFDatatypeUninitialized;

		public object Value
		{
			get
			{
				if( DataType == MFDataType.MFDatatypeLookup )
					return lookups != null && lookups.Count > 0 ? (object)lookups[ 1 ].Item : null;
				return value;
			}
		}

		public string DisplayValue => GetValueAsLocalizedText();

		public void SetValue( MFDataType dataType, object value )
		{
			this.DataType = dataType;
			this.lookups = null;
			this.value = null;
			// An empty string is the empty value of every data type.
			if( value == null || value is DBNull || ( value is string empty && empty.Length == 0 ) )
				return;
			switch( dataType )
			{
				case MFDataType.MFDatatypeLookup:
					if( value is Lookup lookup )
						SetValueToLookup( lookup );
					else
						SetValueToLookup( new Lookup { Item = Convert.ToInt32( value, CultureInfo.InvariantCulture ) } );
					break;
				case MFDataType.MFDatatypeMultiSelectLookup:
					var ls = new Lookups();
					if( value is Lookups given )
						ls = given.Clone();
					else if( value is IEnumerable ids && !( value is string ) )
						foreach( var id in ids )
							ls.Add( -1, new Lookup { Item = Convert.ToInt32( id, CultureInfo.InvariantCulture ) } );
					else
						ls.Add( -1, new Lookup { Item = Convert.ToInt32( value, CultureInfo.InvariantCulture ) } );
					SetValueToMultiSelectLookup( ls );
					break;
				case MFDataType.MFDatatypeInteger:
					this.value = Convert.ToInt32( value, CultureInfo.InvariantCulture );
					break;
				case MFDataType.MFDatatypeInteger64:
					this.value = Convert.ToInt64( value, CultureInfo.InvariantCulture );
					break;
				case MFDataType.MFDatatypeFloating:
					this.value = Convert.ToDouble( value, CultureInfo.InvariantCulture );
					break;
				case MFDataType.MFDatatypeBoolean:
					this.value = Convert.ToBoolean( value, CultureInfo.InvariantCulture );
					break;
				case MFDataType.MFDatatypeDate:
				case MFDataType.MFDatatypeTime:
				case MFDataType.MFDatatypeTimestamp:
					this.value = value is Timestamp timestamp ? timestamp.UtcValue : Convert.ToDateTime( value, CultureInfo.InvariantCulture );
					break;
				case MFDataType.MFDatatypeText:
				case MFDataType.MFDatatypeMultiLineText:
					this.value = Convert.ToString( value, CultureInfo.InvariantCulture );
					break;
				default:
					this.value = value;
					break;
			}
		}

		public void SetValueToLookup( Lookup lookup )
		{
			this.DataType = MFDataType.MFDatatypeLookup;
			this.value = null;
			this.lookups = new Lookups();
			if( lookup != null )
				this.lookups.Add( -1, lookup );
		}

		public void SetValueToMultiSelectLookup( Lookups lookups )
		{
			this.DataType = MFDataType.MFDatatypeMultiSelectLookup;
			this.value = null;
			this.lookups = lookups ?? new Lookups();
		}

		public void SetValueToNULL( MFDataType dataType )
		{
			this.DataType = dataType;
			this.value = null;
			this.lookups = null;
		}

		public bool IsNULL()
		{
			if( DataType == MFDataType.MFDatatypeLookup || DataType == MFDataType.MFDatatypeMultiSelectLookup )
				return lookups == null || lookups.Count == 0;
			return value == null || ( value is string s && s.Length == 0 );
		}

		public bool IsUninitialized() => DataType == MFDataType.MFDatatypeUninitialized;

		public Lookup GetValueAsLookup() => lookups != null && lookups.Count > 0 ? lookups[ 1 ] : new Lookup();

		public Lookups GetValueAsLookups() => lookups ?? new Lookups();

		public int GetLookupID() => GetValueAsLookup().Item;

		public Timestamp GetValueAsTimestamp() => new Timestamp { UtcValue = value is DateTime d ? d : new DateTime( 1601, 1, 1, 0, 0, 0, DateTimeKind.Utc ) };

		public string GetValueAsUnlocalizedText() => Format( CultureInfo.InvariantCulture );

		public string GetValueAsLocalizedText() => Format( CultureInfo.CurrentCulture );

		/// <summary>
		/// Both flags are ignored in this stub, so the text is the same as GetValueAsLocalizedText
		/// and timestamps stay in UTC. The API shows timestamps in local time when useLocalTime is
		/// true.
		/// </summary>
		public string GetValueAsLocalizedTextEx( bool allowFormatting = false, bool useLocalTime = false ) => GetValueAsLocalizedText();

		private string Format( IFormatProvider culture )
		{
			if( DataType == MFDataType.MFDatatypeLookup || DataType == MFDataType.MFDatatypeMultiSelectLookup )
				return string.Join( "; ", GetValueAsLookups().Select( l => string.IsNullOrEmpty( l.DisplayValue ) ? l.Item.ToString( culture ) : l.DisplayValue ) );
			if( value == null )
				return "";
			if( value is DateTime dt )
			{
				if( DataType == MFDataType.MFDatatypeDate )
					return dt.ToString( "d", culture );
				if( DataType == MFDataType.MFDatatypeTime )
					return dt.ToString( "T", culture );
			}
			if( value is bool b )
				return b ? "Yes" : "No";
			return Convert.ToString( value, culture );
		}

		public TypedValue Clone()
		{
			var c = new TypedValue();
			c.CloneFrom( this );
			return c;
		}

		public void CloneFrom( TypedValue other )
		{
			this.DataType = other.DataType;
			this.value = other.value;
			this.lookups = other.lookups?.Clone();
		}

		public bool IsEqual( TypedValue other, bool caseSensitive = true )
		{
			if( other == null || other.DataType != DataType )
				return false;
			return string.Equals( GetValueAsUnlocalizedText(), other.GetValueAsUnlocalizedText(),
				caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase );
		}

		/// <summary>Orders two values: numbers and dates by value, text ordinally.</summary>
		public int CompareTo( TypedValue other )
		{
			var a = this.Value; var b = other?.Value;
			if( a == null || b == null )
				return ( a == null ? 0 : 1 ) - ( b == null ? 0 : 1 );
			if( a is string || b is string )
				return string.Compare( Convert.ToString( a, CultureInfo.InvariantCulture ), Convert.ToString( b, CultureInfo.InvariantCulture ), StringComparison.OrdinalIgnoreCase );
			if( a is DateTime da && b is DateTime db )
				return da.CompareTo( db );
			if( a is bool ba && b is bool bb )
				return ba.CompareTo( bb );
			return Convert.ToDouble( a, CultureInfo.InvariantCulture ).CompareTo( Convert.ToDouble( b, CultureInfo.InvariantCulture ) );
		}

		public override string ToString() => GetValueAsUnlocalizedText();
	}

	public partial class TypedValueClass : TypedValue { }

	public partial class TypedValues : ApiCollection<TypedValue> { }

	/// <summary>Named values: a set of string keys with values, as kept in named-value storage.</summary>
	public partial class NamedValues : IEnumerable
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>( StringComparer.OrdinalIgnoreCase );
		private readonly List<string> order = new List<string>();

		/// <summary>Indexed access in the form <c>nv.Value[ name ]</c>.</summary>
		public NamedValueIndexer Value => new NamedValueIndexer( this );

		public object this[ string name ]
		{
			get { return get_Value( name ); }
			set { set_Value( name, value ); }
		}

		public object get_Value( string name ) => values.TryGetValue( name, out var v ) ? v : null;

		public void set_Value( string name, object value )
		{
			if( !values.ContainsKey( name ) )
				order.Add( name );
			values[ name ] = value;
		}

		public bool Contains( string name ) => values.ContainsKey( name );

		public void Remove( string name )
		{
			if( values.Remove( name ) )
				order.RemoveAll( n => string.Equals( n, name, StringComparison.OrdinalIgnoreCase ) );
		}

		public int Count => values.Count;

		public Strings Names
		{
			get
			{
				var s = new Strings();
				foreach( var n in order )
					s.Add( -1, n );
				return s;
			}
		}

		public NamedValues Clone()
		{
			var c = new NamedValues();
			foreach( var n in order )
				c.set_Value( n, values[ n ] );
			return c;
		}

		public IEnumerator GetEnumerator() => order.ToList().GetEnumerator();
	}

	public partial class NamedValuesClass : NamedValues { }

	public partial class NamedValueIndexer
	{
		private readonly NamedValues owner;
		public NamedValueIndexer( NamedValues owner ) { this.owner = owner; }
		public object this[ string name ]
		{
			get { return owner.get_Value( name ); }
			set { owner.set_Value( name, value ); }
		}
	}
}
