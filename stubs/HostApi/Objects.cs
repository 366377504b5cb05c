// Stands in for the object side of the document server's API (namespace MFilesAPI): objects kept
// in the in-memory vault with their versions, properties and files, check-in/out, searches by
// the conditions the code builds, and the event the host raises when an object is saved.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MFilesAPI
{
	public partial class ObjectFile
	{
		public int ID { get; set; }
		public int Version { get; set; } = 1;
		public string Title { get; set; } = "";
		public string Extension { get; set; } = "";
		public long LogicalSize => Content?.LongLength ?? 0;
		public FileVer FileVer => new FileVer { ID = ID, Version = Version };
		public string GetNameForFileSystem() => string.IsNullOrEmpty( Extension ) ? Title : Title + "." + Extension;
		internal byte[] Content { get; set; } = new byte[ 0 ];
	}

	public partial class ObjectFiles : ApiCollection<ObjectFile> { }

	public partial class SourceObjectFile
	{
		public string SourceFilePath { get; set; } = "";
		public string Title { get; set; } = "";
		public string Extension { get; set; } = "";
	}

	public partial class SourceObjectFileClass : SourceObjectFile { }

	public partial class SourceObjectFiles : ApiCollection<SourceObjectFile> { }

	public partial class SourceObjectFilesClass : SourceObjectFiles { }

	public partial class ObjectVersion : IObjectVersion
	{
		public ObjVer ObjVer { get; set; } = new ObjVer();
		public string Title { get; set; } = "";
		public int Class { get; set; }
		public bool Deleted { get; set; }
		public bool ObjectCheckedOut { get; set; }
		public int CheckedOutTo { get; set; }
		public string ObjectGUID { get; set; } = "";
		public int ObjectID => ObjVer.ID;
		public ObjectFiles Files { get; set; } = new ObjectFiles();
		public int FilesCount => Files.Count;
		public bool SingleFile { get; set; }
		public DateTime CreatedUtc { get; set; }
		public DateTime LastModifiedUtc { get; set; }
		public string VersionGUID { get; set; } = "";
		public int ObjectFlags { get; set; }
	}

	public partial class ObjectVersions : ApiCollection<ObjectVersion> { }

	public partial class ObjectVersionAndProperties : IObjectVersionAndProperties
	{
		public Vault Vault { get; set; }
		public ObjVer ObjVer => VersionData.ObjVer;
		public ObjectVersion VersionData { get; set; } = new ObjectVersion();
		public PropertyValues Properties { get; set; } = new PropertyValues();
	}

	public partial class ObjectVersionAndPropertiesOfMultipleObjects : ApiCollection<ObjectVersionAndProperties> { }

	public partial class ObjectSearchResults : ApiCollection<ObjectVersion>
	{
		public bool MoreResults { get; set; }

		public ObjectVersions GetAsObjectVersions()
		{
			var r = new ObjectVersions();
			foreach( var o in items )
				r.Add( -1, o );
			return r;
		}
	}

	/// <summary>One object as the vault keeps it: every version with its properties and files.</summary>
	internal class StoredObject
	{
		public ObjID ObjID;
		public string GUID = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public bool Deleted;
		public int CheckedOutTo;
		public int NamedACL = -1;
		public readonly List<ObjectVersionAndProperties> Versions = new List<ObjectVersionAndProperties>();
		public ObjectVersionAndProperties Latest => Versions[ Versions.Count - 1 ];
	}

	public partial class Vault
	{
		internal readonly List<StoredObject> objects = new List<StoredObject>();

		private VaultObjectOperations objectOperations;
		private VaultObjectPropertyOperations objectPropertyOperations;
		private VaultObjectSearchOperations objectSearchOperations;
		private VaultObjectFileOperations objectFileOperations;

		public virtual VaultObjectOperations ObjectOperations => objectOperations ?? ( objectOperations = new VaultObjectOperations { vault = this } );
		public virtual VaultObjectPropertyOperations ObjectPropertyOperations => objectPropertyOperations ?? ( objectPropertyOperations = new VaultObjectPropertyOperations { vault = this } );
		public virtual VaultObjectSearchOperations ObjectSearchOperations => objectSearchOperations ?? ( objectSearchOperations = new VaultObjectSearchOperations { vault = this } );
		public virtual VaultObjectFileOperations ObjectFileOperations => objectFileOperations ?? ( objectFileOperations = new VaultObjectFileOperations { vault = this } );

		/// <summary>
		/// Called after an object is created, checked in or has its properties set, with the event type
		/// and the saved version; the host hands it to the registered event handlers.
		/// </summary>
		public Action<Vault, MFEventHandlerType, ObjectVersionAndProperties> ObjectEvent { get; set; }

		internal StoredObject FindObject( int type, int id ) =>
			objects.FirstOrDefault( o => o.ObjID.Type == type && o.ObjID.ID == id ) ?? throw Errors.NotFound( "Object " + type + "-" + id );

		internal ObjectVersionAndProperties FindVersion( ObjVer objVer )
		{
			var o = FindObject( objVer.Type, objVer.ID );
			if( objVer.Version < 0 )
				return o.Latest;
			return o.Versions.FirstOrDefault( v => v.ObjVer.Version == objVer.Version ) ?? throw Errors.NotFound( "Object version " + objVer );
		}

		/// <summary>Title from the name property (0), class from the class property (100).</summary>
		internal void Refresh( ObjectVersionAndProperties ovap )
		{
			var props = ovap.Properties;
			var nameIndex = props.IndexOf( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle );
			ovap.VersionData.Title = nameIndex > 0 ? props[ nameIndex ].Value.DisplayValue : ovap.VersionData.Title;
			var classIndex = props.IndexOf( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass );
			if( classIndex > 0 && !props[ classIndex ].Value.IsNULL() )
				ovap.VersionData.Class = props[ classIndex ].Value.GetLookupID();
			ovap.VersionData.LastModifiedUtc = DateTime.UtcNow;
		}

		internal void Raise( MFEventHandlerType type, ObjectVersionAndProperties ovap ) => ObjectEvent?.Invoke( this, type, ovap );
	}

	public partial class VaultObjectOperations
	{
		internal Vault vault;

		public virtual ObjectVersionAndProperties CreateNewObject( int objectType, PropertyValues propertyValues, SourceObjectFiles sourceObjectFiles = null, AccessControlList accessControlList = null ) =>
			CreateNewObjectEx( objectType, propertyValues, sourceObjectFiles, false, false, accessControlList );

		/// <summary>Creates the object's first version; with checkIn it is checked in at once.</summary>
		public virtual ObjectVersionAndProperties CreateNewObjectEx( int objectType, PropertyValues properties, SourceObjectFiles sourceFiles, bool SFD, bool checkIn, AccessControlList accessControlList = null )
		{
			// The accessControlList argument is ignored, so the object gets no list of its own.
			// The server applies the given list to the new object.
			var id = Vault.NextId( vault.objects.Where( o => o.ObjID.Type == objectType ), o => o.ObjID.ID, 1 );
			var stored = new StoredObject { ObjID = new ObjID { Type = objectType, ID = id } };
			var now = DateTime.UtcNow;
			var ovap = new ObjectVersionAndProperties
			{
				Vault = vault,
				Properties = properties?.Clone() ?? new PropertyValues(),
				VersionData = new ObjectVersion
				{
					ObjVer = new ObjVer { Type = objectType, ID = id, Version = 1 },
					ObjectGUID = stored.GUID,
					VersionGUID = Guid.NewGuid().ToString( "B" ).ToUpperInvariant(),
					SingleFile = SFD,
					CreatedUtc = now
				}
			};
			if( sourceFiles != null )
			{
				var fileId = 1;
				foreach( var f in sourceFiles )
					ovap.VersionData.Files.Add( -1, new ObjectFile
					{
						ID = fileId++,
						Title = f.Title,
						Extension = f.Extension,
						Content = File.Exists( f.SourceFilePath ) ? File.ReadAllBytes( f.SourceFilePath ) : new byte[ 0 ]
					} );
			}
			vault.Refresh( ovap );
			stored.Versions.Add( ovap );
			if( !checkIn )
				stored.CheckedOutTo = vault.SessionInfo.UserID;
			ovap.VersionData.ObjectCheckedOut = !checkIn;
			vault.objects.Add( stored );
			try
			{
				vault.Raise( MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize, ovap );
			}
			catch
			{
				// A handler's error cancels the creation.
				vault.objects.Remove( stored );
				throw;
			}
			return ovap;
		}

		public virtual ObjectVersion CheckIn( ObjVer objVer )
		{
			// The object is not required to be checked out here. The server refuses to check in an
			// object that is not checked out.
			var o = vault.FindObject( objVer.Type, objVer.ID );
			o.CheckedOutTo = 0;
			o.Latest.VersionData.ObjectCheckedOut = false;
			return o.Latest.VersionData;
		}

		/// <summary>Checks the object out as a new version copied from the latest.</summary>
		public virtual ObjectVersion CheckOut( ObjID objID )
		{
			var o = vault.FindObject( objID.Type, objID.ID );
			if( o.CheckedOutTo != 0 )
				throw new System.Runtime.InteropServices.COMException( "The object is already checked out." );
			var latest = o.Latest;
			var next = new ObjectVersionAndProperties
			{
				Vault = vault,
				Properties = latest.Properties.Clone(),
				VersionData = new ObjectVersion
				{
					ObjVer = new ObjVer { Type = objID.Type, ID = objID.ID, Version = latest.ObjVer.Version + 1 },
					Title = latest.VersionData.Title,
					Class = latest.VersionData.Class,
					ObjectGUID = o.GUID,
					VersionGUID = Guid.NewGuid().ToString( "B" ).ToUpperInvariant(),
					SingleFile = latest.VersionData.SingleFile,
					CreatedUtc = latest.VersionData.CreatedUtc,
					LastModifiedUtc = DateTime.UtcNow,
					Files = latest.VersionData.Files,
					ObjectCheckedOut = true,
					CheckedOutTo = vault.SessionInfo.UserID
				}
			};
			o.Versions.Add( next );
			o.CheckedOutTo = vault.SessionInfo.UserID;
			return next.VersionData;
		}

		/// <summary>Gives the object the permissions of a named access control list the vault has.</summary>
		public virtual ObjectVersion ChangePermissionsToNamedACL( ObjVer objVer, int namedACL, bool changeAllVersions )
		{
			if( namedACL != -1 && !vault.namedACLs.Any( n => n.NamedACL.ID == namedACL ) )
				throw Errors.NotFound( "Named access control list " + namedACL );
			var o = vault.FindObject( objVer.Type, objVer.ID );
			o.NamedACL = namedACL;
			return o.Latest.VersionData;
		}

		public virtual bool IsObjectCheckedOut( ObjID objID, bool updateFromServer = false ) => vault.FindObject( objID.Type, objID.ID ).CheckedOutTo != 0;

		public virtual ObjectVersion UndoCheckout( ObjVer objVer )
		{
			var o = vault.FindObject( objVer.Type, objVer.ID );
			if( o.CheckedOutTo != 0 && o.Versions.Count > 1 )
				o.Versions.RemoveAt( o.Versions.Count - 1 );
			o.CheckedOutTo = 0;
			o.Latest.VersionData.ObjectCheckedOut = false;
			return o.Latest.VersionData;
		}

		public virtual ObjectVersion DeleteObject( ObjID objID )
		{
			var o = vault.FindObject( objID.Type, objID.ID );
			o.Deleted = true;
			o.Latest.VersionData.Deleted = true;
			return o.Latest.VersionData;
		}

		public virtual ObjVer GetLatestObjVer( ObjID objID, bool allowCheckedOut, bool updateFromServer = false ) =>
			GetLatestObjectVersionAndProperties( objID, allowCheckedOut, updateFromServer ).ObjVer.Clone();

		public virtual ObjectVersionAndProperties GetLatestObjectVersionAndProperties( ObjID objID, bool allowCheckedOut, bool updateFromServer = false )
		{
			var o = vault.FindObject( objID.Type, objID.ID );
			if( !allowCheckedOut && o.CheckedOutTo != 0 && o.Versions.Count > 1 )
				return o.Versions[ o.Versions.Count - 2 ];
			return o.Latest;
		}

		public virtual ObjectVersion GetObjectInfo( ObjVer objVer, bool latestVersion, bool updateFromServer = false ) =>
			latestVersion ? vault.FindObject( objVer.Type, objVer.ID ).Latest.VersionData : vault.FindVersion( objVer ).VersionData;

		public virtual ObjectVersionAndProperties GetObjectVersionAndProperties( ObjVer objVer, bool updateFromServer = false ) => vault.FindVersion( objVer );

		public virtual ObjectVersionAndPropertiesOfMultipleObjects GetObjectVersionAndPropertiesOfMultipleObjects( ObjVers objvers, bool latestVersions, bool allowCheckedOut, bool allowMissingObjectVersions, bool updateFromServer = false )
		{
			var r = new ObjectVersionAndPropertiesOfMultipleObjects();
			foreach( var objVer in objvers )
			{
				try
				{
					r.Add( -1, latestVersions ? GetLatestObjectVersionAndProperties( objVer.ObjID, allowCheckedOut ) : vault.FindVersion( objVer ) );
				}
				catch( System.Runtime.InteropServices.COMException ) when( allowMissingObjectVersions )
				{
					r.Add( -1, null );
				}
			}
			return r;
		}

		/// <summary>An object, or a class as an item of the classes list, by its GUID.</summary>
		public virtual ObjID GetObjIDByGUID( string objectGUID ) =>
			vault.objects.FirstOrDefault( o => string.Equals( o.GUID, objectGUID, StringComparison.OrdinalIgnoreCase ) )?.ObjID.Clone()
			?? vault.classes.Where( c => string.Equals( c.GUID, objectGUID, StringComparison.OrdinalIgnoreCase ) )
				.Select( c => new ObjID { Type = (int)MFBuiltInValueList.MFBuiltInValueListClasses, ID = c.ID } ).FirstOrDefault()
			?? throw Errors.NotFound( "Object " + objectGUID );

		public virtual string GetObjectGUID( ObjID objID ) => vault.FindObject( objID.Type, objID.ID ).GUID;

		public virtual ObjectVersions GetHistory( ObjID objID )
		{
			var r = new ObjectVersions();
			foreach( var v in Enumerable.Reverse( vault.FindObject( objID.Type, objID.ID ).Versions ) )
				r.Add( -1, v.VersionData );
			return r;
		}

		/// <summary>True when the version (with the given properties, or its own) meets every condition.</summary>
		public virtual bool MatchesSearchConditionsEx( ObjectVersion pIObjectVersion, SearchConditions pISearchConditions, PropertyValues pIPropertyValues = null, ObjectVersionAndPropertiesOfMultipleObjects pIObjectVersionAndPropertiesOfMultipleObjects = null )
		{
			var props = pIPropertyValues ?? vault.FindVersion( pIObjectVersion.ObjVer ).Properties;
			return SearchEvaluator.Matches( vault, pIObjectVersion, props, pISearchConditions );
		}

		public virtual bool MatchesSearchConditions( ObjectVersion pIObjectVersion, SearchConditions pISearchConditions ) =>
			MatchesSearchConditionsEx( pIObjectVersion, pISearchConditions );

		public virtual string GetMFilesURLForObject( ObjID objID, int targetVersion = -1, bool specificVersion = false, MFilesURLType urlType = MFilesURLType.MFilesURLTypeDefault ) =>
			$"m-files://{UrlVerb( urlType )}/{vault.GetGUID()}/{objID.Type}-{objID.ID}" + ( specificVersion ? "-" + targetVersion : "" );

		private static string UrlVerb( MFilesURLType urlType )
		{
			switch( urlType )
			{
				case MFilesURLType.MFilesURLTypeView: return "view";
				case MFilesURLType.MFilesURLTypeEdit: return "edit";
				case MFilesURLType.MFilesURLTypeOpen: return "open";
				case MFilesURLType.MFilesURLTypeMetadataCard: return "showmetadata";
				default: return "show";
			}
		}

		public virtual string GetLinkURLForObjectOrFile( ObjID objID, int fileID = -1 ) =>
			$"m-files://show/{vault.GetGUID()}/{objID.Type}-{objID.ID}" + ( fileID > 0 ? "/" + fileID : "" );
	}

	public partial class VaultObjectPropertyOperations
	{
		internal Vault vault;

		public virtual PropertyValues GetProperties( ObjVer objVer, bool updateFromServer = false ) => vault.FindVersion( objVer ).Properties.Clone();

		public virtual PropertyValue GetProperty( ObjVer objVer, int property )
		{
			var props = vault.FindVersion( objVer ).Properties;
			var i = props.IndexOf( property );
			if( i < 0 )
				throw Errors.NotFound( "Property " + property );
			return props[ i ];
		}

		/// <summary>Sets the given values, keeping the others; raises the save event.</summary>
		public virtual ObjectVersionAndProperties SetProperties( ObjVer objVer, PropertyValues propertyValues )
		{
			// The version is changed whether or not it is checked out. The server lets properties
			// be set only on a checked-out version.
			var ovap = vault.FindVersion( objVer );
			foreach( var pv in propertyValues )
			{
				var i = ovap.Properties.IndexOf( pv.PropertyDef );
				if( i > 0 )
					ovap.Properties[ i ] = pv.Clone();
				else
					ovap.Properties.Add( -1, pv.Clone() );
			}
			vault.Refresh( ovap );
			vault.Raise( MFEventHandlerType.MFEventHandlerAnyEvent, ovap );
			return ovap;
		}

		public virtual ObjectVersionAndProperties SetProperty( ObjVer objVer, PropertyValue propertyValue )
		{
			var values = new PropertyValues();
			values.Add( -1, propertyValue );
			return SetProperties( objVer, values );
		}

		public virtual ObjectVersionAndProperties SetAllProperties( ObjVer objVer, bool allowModifyingCheckedInObject, PropertyValues propertyValues )
		{
			// allowModifyingCheckedInObject is ignored, and the version is replaced even if it is
			// checked in. The server refuses that unless the flag allows it.
			var ovap = vault.FindVersion( objVer );
			ovap.Properties = propertyValues.Clone();
			vault.Refresh( ovap );
			vault.Raise( MFEventHandlerType.MFEventHandlerAnyEvent, ovap );
			return ovap;
		}

		public virtual ObjectVersionAndProperties RemoveProperty( ObjVer objVer, int property )
		{
			var ovap = vault.FindVersion( objVer );
			var i = ovap.Properties.IndexOf( property );
			if( i > 0 )
				ovap.Properties.Remove( i );
			vault.Refresh( ovap );
			return ovap;
		}
	}

	public partial class VaultObjectFileOperations
	{
		internal Vault vault;

		/// <summary>Writes the file's content to the given path.</summary>
		public virtual void DownloadFile( int file, int fileVersion, string filePath )
		{
			var f = vault.objects.SelectMany( o => o.Versions ).SelectMany( v => v.VersionData.Files )
				.Where( x => x.ID == file && ( fileVersion < 0 || x.Version == fileVersion ) ).LastOrDefault()
				?? throw Errors.NotFound( "File " + file );
			File.WriteAllBytes( filePath, f.Content );
		}

		public virtual ObjectFiles GetFiles( ObjVer objVer ) => vault.FindVersion( objVer ).VersionData.Files;
	}

	public partial class VaultObjectSearchOperations
	{
		internal Vault vault;

		public virtual ObjectSearchResults SearchForObjectsByConditions( SearchConditions searchConditions, MFSearchFlags searchFlags, bool sortResults ) =>
			SearchForObjectsByConditionsEx( searchConditions, searchFlags, sortResults );

		/// <summary>Answers with the latest version of every object meeting all conditions.</summary>
		public virtual ObjectSearchResults SearchForObjectsByConditionsEx( SearchConditions searchConditions, MFSearchFlags searchFlags, bool sortResults, int maxResultCount = 0, int searchTimeoutInSeconds = 0 )
		{
			var r = new ObjectSearchResults();
			var found = vault.objects
				.Select( o => o.Latest )
				.Where( v => SearchEvaluator.Matches( vault, v.VersionData, v.Properties, searchConditions ) );
			if( sortResults )
				found = found.OrderBy( v => v.VersionData.Title, StringComparer.CurrentCultureIgnoreCase );
			var list = found.ToList();
			foreach( var v in maxResultCount > 0 ? list.Take( maxResultCount ) : list )
				r.Add( -1, v.VersionData );
			r.MoreResults = maxResultCount > 0 && list.Count > maxResultCount;
			return r;
		}
	}

	/// <summary>Evaluates search conditions against one object version.</summary>
	internal static class SearchEvaluator
	{
		public static bool Matches( Vault vault, ObjectVersion version, PropertyValues props, SearchConditions conditions )
		{
			if( conditions == null )
				return true;
			var deletedAsked = conditions.Any( c => c.Expression.Type == MFExpressionType.MFExpressionTypeStatusValue && c.Expression.DataStatusValueType == MFStatusType.MFStatusTypeDeleted );
			if( !deletedAsked && version.Deleted )
				return false;
			return conditions.All( c => Matches( vault, version, props, c ) );
		}

		private static bool Matches( Vault vault, ObjectVersion version, PropertyValues props, SearchCondition c )
		{
			var e = c.Expression;
			switch( e.Type )
			{
				case MFExpressionType.MFExpressionTypeStatusValue:
					return Compare( StatusValue( version, e.DataStatusValueType ), c.ConditionType, c.TypedValue );
				case MFExpressionType.MFExpressionTypePropertyValue:
				{
					var i = props.IndexOf( e.DataPropertyValuePropertyDef );
					var value = i > 0 ? props[ i ].Value : null;
					return Compare( value, c.ConditionType, c.TypedValue );
				}
				case MFExpressionType.MFExpressionTypeAnyField:
				{
					var text = Convert.ToString( c.TypedValue.Value, CultureInfo.InvariantCulture ) ?? "";
					return props.Any( p => p.Value.DisplayValue.IndexOf( text, StringComparison.CurrentCultureIgnoreCase ) >= 0 )
						|| version.Title.IndexOf( text, StringComparison.CurrentCultureIgnoreCase ) >= 0;
				}
				case MFExpressionType.MFExpressionTypeFileValue:
					if( e.DataFileValueType == MFFileValueType.MFFileValueTypeHasFiles )
					{
						var has = new TypedValue();
						has.SetValue( MFDataType.MFDatatypeBoolean, version.FilesCount > 0 );
						return Compare( has, c.ConditionType, c.TypedValue );
					}
					return false;
				default:
					return false;
			}
		}

		private static TypedValue StatusValue( ObjectVersion version, MFStatusType type )
		{
			var tv = new TypedValue();
			switch( type )
			{
				case MFStatusType.MFStatusTypeObjectTypeID: tv.SetValue( MFDataType.MFDatatypeLookup, version.ObjVer.Type ); break;
				case MFStatusType.MFStatusTypeObjectID: tv.SetValue( MFDataType.MFDatatypeInteger, version.ObjVer.ID ); break;
				case MFStatusType.MFStatusTypeObjectVersionID: tv.SetValue( MFDataType.MFDatatypeInteger, version.ObjVer.Version ); break;
				case MFStatusType.MFStatusTypeDeleted: tv.SetValue( MFDataType.MFDatatypeBoolean, version.Deleted ); break;
				case MFStatusType.MFStatusTypeCheckedOut: tv.SetValue( MFDataType.MFDatatypeBoolean, version.ObjectCheckedOut ); break;
				case MFStatusType.MFStatusTypeCheckedOutTo: tv.SetValue( MFDataType.MFDatatypeLookup, version.CheckedOutTo ); break;
				case MFStatusType.MFStatusTypeIsLatestCheckedInVersion: tv.SetValue( MFDataType.MFDatatypeBoolean, !version.ObjectCheckedOut ); break;
				default: tv.SetValueToNULL( MFDataType.MFDatatypeText ); break;
			}
			return tv;
		}

		private static bool Compare( TypedValue actual, MFConditionType type, TypedValue expected )
		{
			var missing = actual == null || actual.IsNULL();
			switch( type )
			{
				case MFConditionType.MFConditionTypeIsMissing: return missing;
				case MFConditionType.MFConditionTypeIsNotMissing: return !missing;
			}
			if( actual == null )
				return type == MFConditionType.MFConditionTypeNotEqual;

			// Bitwise: the bits of a number or a boolean; other values have none, and an empty
			// value matches neither condition. A boolean condition value asks whether the value is
			// there at all ("property not missing"), whatever its bits.
			if( type == MFConditionType.MFConditionTypeContainsAnyBitwise || type == MFConditionType.MFConditionTypeDoesNotContainAnyBitwise )
			{
				if( missing || expected.DataType == MFDataType.MFDatatypeBoolean )
					return !missing;
				var common = Bits( actual ) & Bits( expected );
				return type == MFConditionType.MFConditionTypeContainsAnyBitwise ? common != 0 : common == 0;
			}

			// Lookups: equal when any of the object's items is among the asked items.
			if( actual.DataType == MFDataType.MFDatatypeLookup || actual.DataType == MFDataType.MFDatatypeMultiSelectLookup )
			{
				var have = actual.GetValueAsLookups().Select( l => l.Item ).ToList();
				var want = expected.DataType == MFDataType.MFDatatypeLookup || expected.DataType == MFDataType.MFDatatypeMultiSelectLookup
					? expected.GetValueAsLookups().Select( l => l.Item ).ToList()
					: new List<int> { Convert.ToInt32( expected.Value, CultureInfo.InvariantCulture ) };
				var any = have.Intersect( want ).Any();
				if( type == MFConditionType.MFConditionTypeEqual ) return any;
				if( type == MFConditionType.MFConditionTypeNotEqual ) return !any;
				return false;
			}

			var a = actual.GetValueAsUnlocalizedText();
			var b = expected.GetValueAsUnlocalizedText();
			switch( type )
			{
				case MFConditionType.MFConditionTypeEqual: return actual.CompareTo( expected ) == 0;
				case MFConditionType.MFConditionTypeNotEqual: return actual.CompareTo( expected ) != 0;
				case MFConditionType.MFConditionTypeGreaterThan: return actual.CompareTo( expected ) > 0;
				case MFConditionType.MFConditionTypeGreaterThanOrEqual: return actual.CompareTo( expected ) >= 0;
				case MFConditionType.MFConditionTypeLessThan: return actual.CompareTo( expected ) < 0;
				case MFConditionType.MFConditionTypeLessThanOrEqual: return actual.CompareTo( expected ) <= 0;
				case MFConditionType.MFConditionTypeContains: return a.IndexOf( b, StringComparison.CurrentCultureIgnoreCase ) >= 0;
				case MFConditionType.MFConditionTypeDoesNotContain: return a.IndexOf( b, StringComparison.CurrentCultureIgnoreCase ) < 0;
				case MFConditionType.MFConditionTypeStartsWith: return a.StartsWith( b, StringComparison.CurrentCultureIgnoreCase );
				case MFConditionType.MFConditionTypeDoesNotStartWith: return !a.StartsWith( b, StringComparison.CurrentCultureIgnoreCase );
				case MFConditionType.MFConditionTypeMatchesWildcardPattern: return Wildcard( a, b );
				case MFConditionType.MFConditionTypeDoesNotMatchWildcardPattern: return !Wildcard( a, b );
				default: return false;
			}
		}

		private static long Bits( TypedValue value )
		{
			switch( value.DataType )
			{
				case MFDataType.MFDatatypeInteger:
				case MFDataType.MFDatatypeInteger64:
				case MFDataType.MFDatatypeBoolean:
					return value.IsNULL() ? 0 : Convert.ToInt64( value.Value, CultureInfo.InvariantCulture );
				default:
					return 0;
			}
		}

		private static bool Wildcard( string text, string pattern ) =>
			System.Text.RegularExpressions.Regex.IsMatch( text, "^" + System.Text.RegularExpressions.Regex.Escape( pattern ).Replace( "\\*", ".*" ).Replace( "\\?", "." ) + "$",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase );
	}
}
