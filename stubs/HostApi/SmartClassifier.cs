// Stands in for the members of the document server's API (namespace MFilesAPI) that the smart
// classifier application calls: vault identity and session through the vault interface, session
// licence type, the static filter of a property definition, an object's file-system name, and
// value list items read in ID order (all of a list, or those that matching objects refer to).
using System;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
	public partial interface IVault
	{
		SessionInfo SessionInfo { get; }
		string GetGUID();
	}

	public interface ISessionInfo
	{
		void LicenseType( out MFLicenseType licenseType, out string licenseTypeName );
	}

	public partial class SessionInfo : ISessionInfo { }

	public partial class ServerVaultCapabilities
	{
		public bool SearchReferencedValueListItemsSupported { get; set; } = true;
	}

	public partial class PropertyDef
	{
		/// <summary>Conditions that limit the value list items the property offers; null when none.</summary>
		public SearchConditions StaticFilter { get; set; }
	}

	public partial class ObjectVersion
	{
		/// <summary>The title (with the ID when asked), plus the extension of a single-file object's file.</summary>
		public string GetNameForFileSystem( bool includeID )
		{
			var name = includeID ? $"{Title} (ID {ObjVer.ID})" : Title;
			if( SingleFile && Files.Count == 1 && !string.IsNullOrEmpty( Files[ 1 ].Extension ) )
				name += "." + Files[ 1 ].Extension;
			return name;
		}
	}

	public partial class VaultValueListItemOperations
	{
		/// <summary>At most batchSize items of the list with an ID above minID, in ID order.</summary>
		public virtual ValueListItems GetValueListItemsInIdOrder( int valueList, uint minID, uint batchSize ) =>
			InIdOrder( AllItems( valueList ), minID, batchSize );

		/// <summary>
		/// At most batchSize items of the list with an ID above minID, in ID order, that the latest
		/// version of an object meeting the conditions refers to.
		/// </summary>
		public virtual ValueListItems GetReferencedValueListItemsInIdOrder( int valueList, uint minID, uint batchSize, SearchConditions conditions )
		{
			var referencing = new HashSet<int>( vault.propertyDefs
				.Where( p => p.PropertyDef.BasedOnValueList && p.PropertyDef.ValueList == valueList )
				.Select( p => p.PropertyDef.ID ) );
			var referenced = new HashSet<int>();
			foreach( var stored in vault.objects )
			{
				var latest = stored.Latest;
				if( !SearchEvaluator.Matches( vault, latest.VersionData, latest.Properties, conditions ) )
					continue;
				foreach( PropertyValue pv in latest.Properties )
					if( referencing.Contains( pv.PropertyDef ) )
						foreach( Lookup lookup in pv.Value.GetValueAsLookups() )
							referenced.Add( lookup.Item );
			}
			return InIdOrder( AllItems( valueList ).Where( i => referenced.Contains( i.ID ) ), minID, batchSize );
		}

		private static ValueListItems InIdOrder( IEnumerable<ValueListItem> items, uint minID, uint batchSize )
		{
			var r = new ValueListItems();
			foreach( var item in items.Where( i => i.ID > minID ).OrderBy( i => i.ID ).Take( (int)batchSize ) )
				r.Add( -1, item );
			return r;
		}
	}
}
