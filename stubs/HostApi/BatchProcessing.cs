// Stands in for the document server API members the batch processor calls: external-repository
// parts of object versions, file upload in blocks and text content of files, value list item
// search, task IDs of a queue, session language, capabilities and licence type (the stand-in has no
// licence).
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MFilesAPI
{
	public enum MFLicenseType { MFLicenseTypeNone = 0, MFLicenseTypeNamedUserLicense = 1, MFLicenseTypeConcurrentUserLicense = 2, MFLicenseTypeReadOnlyLicense = 3 }

	public enum MFTextContentExtractionFlags { MFTextContentExtractionFlagNone = 0, MFTextContentExtractionFlagUnpackContainers = 1 }

	public enum MFApplicationTaskQueueID { MFTaskQueueGlobal = 0, MFTaskQueueLocal = 1 }

	public enum MFObjVerVersionType { MFObjVerVersionTypeUninitialized = 0, MFObjVerVersionTypeLatest = 1, MFObjVerVersionTypeSpecific = 2 }

	public partial class ObjVerVersion
	{
		public MFObjVerVersionType Type { get; set; } = MFObjVerVersionType.MFObjVerVersionTypeSpecific;
		public int Version { get; set; } = -1;
		public string ExternalRepositoryVersionID { get; set; } = "";
		public long ExternalRepositoryVersionSortKey { get; set; }
		public string ExternalRepositoryVersionSortKeyAsString { get; set; } = "";
	}

	public partial class ObjVerVersionClass : ObjVerVersion { }

	public partial class ObjVer
	{
		public string ExternalRepositoryName { get; set; } = "";
		public string ExternalRepositoryObjectID { get; set; } = "";
		private ObjVerVersion versionEx;

		public ObjVerVersion VersionEx
		{
			get => versionEx ?? new ObjVerVersion { Version = Version, Type = Version < 0 ? MFObjVerVersionType.MFObjVerVersionTypeLatest : MFObjVerVersionType.MFObjVerVersionTypeSpecific };
			set => versionEx = value;
		}
	}

	public partial class ObjID
	{
		public bool IsManaged() => !IsUnmanaged();
	}

	public partial class ObjectFile
	{
		public FileSize LogicalSizeEx => new FileSize { Size = LogicalSize };
	}

	public partial class FileSize
	{
		public long Size { get; set; }
	}

	public partial class ObjectVersion
	{
		public bool IsStub { get; set; }
		public bool IsObjectConflict { get; set; }
		public bool IsObjectShortcut { get; set; }
	}

	public partial class ObjectClass
	{
		public bool DefaultClass { get; set; }
	}

	public partial class Lookup
	{
		public void SetLatestVersion() => Version = -1;
	}

	public partial class Lookups
	{
		public void AddRange( Lookups lookups )
		{
			foreach( var lookup in lookups )
				Add( -1, lookup );
		}
	}

	public partial class PropertyValues
	{
		/// <summary>Removes the value of the property definition and returns it (null when absent).</summary>
		public PropertyValue RemoveProperty( int propertyDef )
		{
			var i = IndexOf( propertyDef );
			if( i < 0 )
				return null;
			var removed = this[ i ];
			Remove( i );
			return removed;
		}
	}

	public partial class ServerVaultCapabilities
	{
		public bool DetectTextLanguageSupported { get; set; }
	}

	public partial class Language
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string LanguageCode { get; set; } = "";
	}

	public partial class Languages : ApiCollection<Language> { }

	public partial class SessionInfo
	{
		/// <summary>The user's language (ID of a vault language).</summary>
		public int Language { get; set; }

		public ServerVaultCapabilities ServerVaultCapabilities { get; set; } = new ServerVaultCapabilities();

		/// <summary>The stand-in server holds no licence.</summary>
		public void LicenseType( out MFLicenseType licenseType, out string licenseTypeName )
		{
			licenseType = MFLicenseType.MFLicenseTypeNone;
			licenseTypeName = "None";
		}
	}

	public partial class VaultObjectFileOperations
	{
		private readonly Dictionary<int, byte[]> uploads = new Dictionary<int, byte[]>();

		public virtual int UploadFileBlockBegin()
		{
			lock( uploads )
			{
				var id = uploads.Count == 0 ? 1 : uploads.Keys.Max() + 1;
				uploads[ id ] = new byte[ 0 ];
				return id;
			}
		}

		public virtual void UploadFileBlock( int uploadID, int blockSize, long offset, byte[] data )
		{
			lock( uploads )
			{
				var content = uploads[ uploadID ];
				if( content.Length < offset + blockSize )
					Array.Resize( ref content, (int)( offset + blockSize ) );
				Array.Copy( data, 0, content, offset, blockSize );
				uploads[ uploadID ] = content;
			}
		}

		/// <summary>Adds an empty file to the checked-out version.</summary>
		public virtual ObjectFile AddEmptyFile( ObjVer objVer, string title, string extension )
		{
			var files = vault.FindVersion( objVer ).VersionData.Files;
			var id = vault.objects.SelectMany( o => o.Versions ).SelectMany( v => v.VersionData.Files ).Select( f => f.ID ).DefaultIfEmpty( 0 ).Max() + 1;
			var file = new ObjectFile { ID = id, Title = title, Extension = extension };
			files.Add( -1, file );
			return file;
		}

		/// <summary>Writes the uploaded blocks as the content of the file.</summary>
		public virtual void UploadFileCommitEx( int uploadID, ObjID objID, ObjectFile objectFile, long fileSize )
		{
			byte[] content;
			lock( uploads )
			{
				content = uploads[ uploadID ];
				uploads.Remove( uploadID );
			}
			Array.Resize( ref content, (int)fileSize );
			var file = vault.FindObject( objID.Type, objID.ID ).Versions.SelectMany( v => v.VersionData.Files ).Last( f => f.ID == objectFile.ID );
			file.Content = content;
		}

		/// <summary>The text of the file (read as UTF-8).</summary>
		public virtual string GetTextContentForFile( ObjVer objVer, FileVer fileVer )
		{
			// An external object's file is read through its repository connection.
			if( !string.IsNullOrEmpty( objVer.ExternalRepositoryName ) )
				return File.ReadAllText( vault.ExternalObjectOperations.ReadFiles( objVer.ObjID ).Cast<SourceObjectFile>().ElementAtOrDefault( fileVer.ID - 1 )?.SourceFilePath
					?? throw Errors.NotFound( "File " + fileVer.ID ) );
			var file = vault.FindVersion( objVer ).VersionData.Files.FirstOrDefault( f => f.ID == fileVer.ID ) ?? throw Errors.NotFound( "File " + fileVer.ID );
			return Encoding.UTF8.GetString( file.Content );
		}

		public virtual string GetTextContentForFileEx( ObjID objID, FileVer fileVer, MFTextContentExtractionFlags flags )
		{
			var file = vault.FindObject( objID.Type, objID.ID ).Versions.SelectMany( v => v.VersionData.Files )
				.LastOrDefault( f => f.ID == fileVer.ID && ( fileVer.Version < 0 || f.Version == fileVer.Version ) ) ?? throw Errors.NotFound( "File " + fileVer.ID );
			return Encoding.UTF8.GetString( file.Content );
		}
	}

	public partial class VaultValueListItemOperations
	{
		/// <summary>Items of the list whose name (property 0 or 2) equals the value of an equal condition.</summary>
		public virtual ValueListItems SearchForValueListItemsEx2( int valueList, SearchConditions conditions )
		{
			var names = conditions.Where( c => c.ConditionType == MFConditionType.MFConditionTypeEqual ).Select( c => c.TypedValue.GetValueAsUnlocalizedText() ).ToList();
			var result = new ValueListItems();
			// Only conditions of type equal count here, each compared with the item name ignoring
			// case, and with none of them every item of the list matches; the server applies every
			// condition.
			foreach( var item in AllItems( valueList ).Where( i => names.All( n => string.Equals( i.Name, n, StringComparison.OrdinalIgnoreCase ) ) ) )
				result.Add( -1, item );
			return result;
		}
	}

	public interface IVaultApplicationTaskOperations
	{
		Strings GetTaskIDsFromQueue( string queueId, IDs taskQueueIds );
	}

	public partial class VaultApplicationTaskOperations : IVaultApplicationTaskOperations { }
}
