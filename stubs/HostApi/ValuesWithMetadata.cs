// Stands in for the document server API's values that carry "metametadata" (who set a value, why,
// with what confidence, in which batch): typed values, lookups and property values with metadata,
// and the property operations that write them. The in-memory vault keeps the values; the metadata
// stays on the objects handed back.
// Also the promoted-object pairs of external repositories (not kept by the in-memory vault).
using System;
using System.Linq;

namespace MFilesAPI
{
	public enum MFPropertySetByType
	{
		MFPropertySetByTypeUnknown = 0,
		MFPropertySetByTypeUser = 1,
		MFPropertySetByTypeAI = 2
	}

	/// <summary>Who set a value, why, with what confidence and in which batch.</summary>
	public partial class TypedValueMetadata
	{
		public MFPropertySetByType SetByType { get; set; }
		public string Reason { get; set; }
		public decimal Confidence { get; set; }
		public Guid BatchId { get; set; }
	}

	public partial class TypedValueMetadataClass : TypedValueMetadata { }

	public partial class LookupWithMetadata : Lookup
	{
		public TypedValueMetadata Metadata { get; set; } = new TypedValueMetadata();

		/// <summary>The display ID; without one given, that of the item (or external object) the lookup points at.</summary>
		public new string DisplayID
		{
			get => !string.IsNullOrEmpty( base.DisplayID ) ? base.DisplayID : IsUnmanagedReference() ? ExternalRepositoryObjectID : Item.ToString();
			set => base.DisplayID = value;
		}

		/// <summary>The same lookup with empty metadata.</summary>
		public static LookupWithMetadata From( Lookup lookup )
		{
			if( lookup is LookupWithMetadata withMetadata )
				return withMetadata;
			return new LookupWithMetadata
			{
				Item = lookup.Item, ObjectType = lookup.ObjectType, Version = lookup.Version, DisplayValue = lookup.DisplayValue,
				DisplayID = lookup.DisplayID, Deleted = lookup.Deleted, Hidden = lookup.Hidden, ItemGUID = lookup.ItemGUID,
				ObjectFlags = lookup.ObjectFlags, ExternalRepositoryName = lookup.ExternalRepositoryName,
				ExternalRepositoryObjectID = lookup.ExternalRepositoryObjectID
			};
		}
	}

	public partial class LookupWithMetadataClass : LookupWithMetadata { }

	public partial class LookupsWithMetadata : ApiCollection<LookupWithMetadata> { }

	public partial class LookupsWithMetadataClass : LookupsWithMetadata { }

	/// <summary>A typed value whose lookups carry metadata and which has metadata of its own.</summary>
	public partial class TypedValueWithMetadata : TypedValue
	{
		public TypedValueMetadata Metadata { get; set; } = new TypedValueMetadata();

		public void SetValueToLookup( LookupWithMetadata lookup ) => base.SetValueToLookup( lookup );

		public void SetValueToMultiSelectLookup( LookupsWithMetadata lookups )
		{
			var plain = new Lookups();
			foreach( var lookup in lookups ?? new LookupsWithMetadata() )
				plain.Add( -1, lookup );
			base.SetValueToMultiSelectLookup( plain );
		}

		public new LookupWithMetadata GetValueAsLookup() => LookupWithMetadata.From( base.GetValueAsLookup() );

		public new LookupsWithMetadata GetValueAsLookups()
		{
			var lookups = new LookupsWithMetadata();
			foreach( var lookup in base.GetValueAsLookups() )
				lookups.Add( -1, LookupWithMetadata.From( lookup ) );
			return lookups;
		}
	}

	public partial class TypedValueWithMetadataClass : TypedValueWithMetadata { }

	public partial class PropertyValueWithMetadata
	{
		public int PropertyDef { get; set; }
		public TypedValueWithMetadata Value { get; set; } = new TypedValueWithMetadata();

		public string GetValueAsUnlocalizedText() => Value.GetValueAsUnlocalizedText();

		/// <summary>The plain value the vault keeps.</summary>
		public PropertyValue ToPropertyValue()
		{
			var pv = new PropertyValue { PropertyDef = PropertyDef };
			if( Value.DataType == MFDataType.MFDatatypeMultiSelectLookup )
				pv.Value.SetValueToMultiSelectLookup( Value.GetValueAsLookups().Aggregate( new Lookups(), ( ls, l ) => { ls.Add( -1, l ); return ls; } ) );
			else if( Value.DataType == MFDataType.MFDatatypeLookup )
				pv.Value.SetValueToLookup( Value.IsNULL() ? null : Value.GetValueAsLookup() );
			else
				pv.Value.SetValue( Value.DataType, Value.Value );
			return pv;
		}
	}

	public partial class PropertyValueWithMetadataClass : PropertyValueWithMetadata { }

	public partial class PropertyValueWithMetadataArray : ApiCollection<PropertyValueWithMetadata>
	{
		/// <summary>The 1-based index of the value of the property definition, or -1.</summary>
		public int IndexOf( int propertyDef )
		{
			var i = items.FindIndex( p => p.PropertyDef == propertyDef );
			return i < 0 ? -1 : i + 1;
		}

		public PropertyValueWithMetadata SearchForPropertyEx( int propertyDef, bool onlyValidItems ) => items.FirstOrDefault( p => p.PropertyDef == propertyDef );

		public PropertyValues ToPropertyValues()
		{
			var values = new PropertyValues();
			foreach( var pv in items )
				values.Add( -1, pv.ToPropertyValue() );
			return values;
		}
	}

	public partial class PropertyValueWithMetadataArrayClass : PropertyValueWithMetadataArray { }

	/// <summary>A saved version with the values (and their metadata) that were written to it.</summary>
	public partial class ObjectVersionAndPropertiesWithMetadata
	{
		public Vault Vault { get; set; }
		public ObjVer ObjVer => VersionData.ObjVer;
		public ObjectVersion VersionData { get; set; } = new ObjectVersion();
		public PropertyValueWithMetadataArray Properties { get; set; } = new PropertyValueWithMetadataArray();

		internal static ObjectVersionAndPropertiesWithMetadata From( ObjectVersionAndProperties ovap, PropertyValueWithMetadataArray written )
		{
			var result = new ObjectVersionAndPropertiesWithMetadata { Vault = ovap.Vault, VersionData = ovap.VersionData };
			foreach( var pv in ovap.Properties )
			{
				var withMetadata = written.SearchForPropertyEx( pv.PropertyDef, true );
				if( withMetadata == null )
				{
					withMetadata = new PropertyValueWithMetadata { PropertyDef = pv.PropertyDef };
					if( pv.Value.DataType == MFDataType.MFDatatypeMultiSelectLookup )
						withMetadata.Value.SetValueToMultiSelectLookup( pv.Value.GetValueAsLookups().Aggregate( new LookupsWithMetadata(), ( ls, l ) => { ls.Add( -1, LookupWithMetadata.From( l ) ); return ls; } ) );
					else if( pv.Value.DataType == MFDataType.MFDatatypeLookup )
						withMetadata.Value.SetValueToLookup( pv.Value.IsNULL() ? null : LookupWithMetadata.From( pv.Value.GetValueAsLookup() ) );
					else
						withMetadata.Value.SetValue( pv.Value.DataType, pv.Value.Value );
				}
				result.Properties.Add( -1, withMetadata );
			}
			return result;
		}
	}

	public partial class VaultObjectPropertyOperations
	{
		public virtual ObjectVersionAndPropertiesWithMetadata SetAllPropertiesWithMetadata( ObjVer objVer, bool allowModifyingCheckedInObject, bool allowMissingRequiredProperties, PropertyValueWithMetadataArray propertyValues ) =>
			ObjectVersionAndPropertiesWithMetadata.From( SetAllProperties( objVer, allowModifyingCheckedInObject, propertyValues.ToPropertyValues() ), propertyValues );

		public virtual ObjectVersionAndPropertiesWithMetadata SetPropertiesWithMetadata( ObjVer objVer, bool allowModifyingCheckedInObject, bool allowMissingRequiredProperties, PropertyValueWithMetadataArray propertyValues ) =>
			ObjectVersionAndPropertiesWithMetadata.From( SetProperties( objVer, propertyValues.ToPropertyValues() ), propertyValues );
	}

	/// <summary>A managed object and the external repository object it was promoted from.</summary>
	public partial class ObjIDPair
	{
		public ObjID ManagedID { get; set; } = new ObjID();
		public ObjID UnmanagedID { get; set; } = new ObjID();
	}

	public partial class ObjIDPairs : ApiCollection<ObjIDPair> { }

	public partial class VaultExternalObjectOperations
	{
		public virtual ObjIDPairs GetPromotedObjects( string connectionId, ObjID startAfter, int maxCount ) => throw new NotSupportedException( "VaultExternalObjectOperations.GetPromotedObjects is not kept by the in-memory vault." );
	}
}
