// Stands in for the members of the document server's API (namespace MFilesAPI) that the smart
// migration application calls: the policy for the source object of a migrated external object and
// the migration calls and results (an external object, whose files are read through the repository
// connection the host gives, becomes a new vault object), value
// list items read with their refresh options, vault files found by the two 64-bit halves of the
// MD5 digest of their contents, and custom event log entries.
using System;
using System.Linq;
using System.Security.Cryptography;

namespace MFilesAPI
{
	public enum MFMigrationSourceObjectPolicy
	{
		MFMigrationSourceObjectPolicyUnknown = 0,
		MFMigrationSourceObjectPolicyKeep = 1,
		MFMigrationSourceObjectPolicyDelete = 2,
		MFMigrationSourceObjectPolicyDestroy = 3
	}

	public partial class MigrateObjectParams
	{
		public ObjID ObjID { get; set; }
		public PropertyValues PropertyValuesToSet { get; set; }
		public MFMigrationSourceObjectPolicy MigrationSourceObjectPolicy { get; set; }
	}

	public partial class MigrateObjectParamsOfMultipleObjects : ApiCollection<MigrateObjectParams> { }

	public partial class MigrationResult
	{
		public ObjVer ObjVer { get; set; }
		public PropertyValues Properties { get; set; }
		public bool MigrationSourceObjectPolicyFulfilled { get; set; }
		public int ErrorCode { get; set; }
	}

	public partial class MigrationResults : ApiCollection<MigrationResult> { }

	public partial class Vault
	{
		private VaultExternalObjectOperations externalObjectOperations;
		public virtual VaultExternalObjectOperations ExternalObjectOperations => externalObjectOperations ?? ( externalObjectOperations = new VaultExternalObjectOperations { vault = this } );
	}

	/// <summary>
	/// Migrates external objects into the vault: each becomes a new vault object with the values to
	/// set, titled as its first file, and the files read through the repository connection.
	/// </summary>
	public partial class VaultExternalObjectOperations
	{
		internal Vault vault;

		/// <summary>Reads an external object's files from its repository connection into local files (set by the host).</summary>
		public Func<ObjID, SourceObjectFiles> ExternalFileReader { get; set; }

		internal SourceObjectFiles ReadFiles( ObjID objID ) =>
			( ExternalFileReader ?? throw new InvalidOperationException( "No repository connection." ) )( objID )
			?? throw Errors.NotFound( "External object " + objID.ExternalRepositoryName + "/" + objID.ExternalRepositoryObjectID );

		public virtual MigrationResults MigrateObjects( MigrateObjectParamsOfMultipleObjects migrateObjectParams ) => MigrateObjectsEx( migrateObjectParams, false );

		/// <summary>The source is kept in its repository; deleting or destroying it there is not done here and fails that object.</summary>
		public virtual MigrationResults MigrateObjectsEx( MigrateObjectParamsOfMultipleObjects migrateObjectParams, bool allowIncompleteMetadata )
		{
			var results = new MigrationResults();
			foreach( var p in migrateObjectParams )
			{
				if( p.MigrationSourceObjectPolicy != MFMigrationSourceObjectPolicy.MFMigrationSourceObjectPolicyKeep )
				{
					results.Add( -1, new MigrationResult { ObjVer = new ObjVer { Type = p.ObjID.Type, ID = p.ObjID.ID }, MigrationSourceObjectPolicyFulfilled = false, ErrorCode = unchecked( (int)0x80004001 ) } );
					continue;
				}
				var files = ReadFiles( p.ObjID );
				var props = p.PropertyValuesToSet?.Clone() ?? new PropertyValues();
				if( props.IndexOf( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle ) == -1 && files.Count > 0 )
				{
					var title = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle };
					title.Value.SetValue( MFDataType.MFDatatypeText, files.Cast<SourceObjectFile>().First().Title );
					props.Add( -1, title );
				}
				var created = vault.ObjectOperations.CreateNewObjectEx( p.ObjID.Type, props, files, files.Count == 1, true );
				results.Add( -1, new MigrationResult { ObjVer = created.ObjVer.Clone(), Properties = created.Properties.Clone(), MigrationSourceObjectPolicyFulfilled = true } );
			}
			return results;
		}

		public virtual ObjID ResolveManagedIDOfPromotedObject( ObjID unmanagedObjID ) => throw new NotSupportedException( "VaultExternalObjectOperations.ResolveManagedIDOfPromotedObject is not kept by the in-memory vault." );
	}

	public partial class VaultValueListItemOperations
	{
		public virtual ValueListItems GetValueListItemsEx2( int valueList, bool updateFromServer, MFExternalDBRefreshType refreshTypeIfExternalValueList, bool replaceCurrentUserWithCallersIdentity ) =>
			GetValueListItems( valueList, updateFromServer, refreshTypeIfExternalValueList );
	}

	public partial class VaultObjectFileOperations
	{
		/// <summary>The objects with a file whose content has this MD5 digest (its first and second 8 bytes).</summary>
		public virtual ObjIDs FindFilesByChecksumWithNumericalDigests( long low, long high, bool latestVersionsOnly )
		{
			var r = new ObjIDs();
			using( var md5 = MD5.Create() )
			{
				foreach( var o in vault.objects.Where( x => !x.Deleted ) )
				{
					var versions = latestVersionsOnly ? new[] { o.Latest } : o.Versions.ToArray();
					bool match = versions.SelectMany( v => v.VersionData.Files.Cast<ObjectFile>() )
						.Select( f => md5.ComputeHash( f.Content ?? new byte[ 0 ] ) )
						.Any( d => BitConverter.ToInt64( d, 0 ) == low && BitConverter.ToInt64( d, 8 ) == high );
					if( match )
						r.Add( -1, o.ObjID );
				}
			}
			return r;
		}
	}

	public partial class VaultEventLogOperations
	{
		public virtual void AddCustomEventEntry( string eventType, string message ) => throw new NotSupportedException( "VaultEventLogOperations.AddCustomEventEntry is not kept by the in-memory vault." );
	}
}
