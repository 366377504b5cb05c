using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolviVio.Configuration;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// Search builder which can be used to build search conditions.
	/// </summary>
	/// <remarks>
	/// This is a wrapper for <see cref="SearchConditions"/>.
	/// <para>History:
	/// <list type="bullet">
	/// <item>
	/// <description>2014-05-04</description>
	/// <description>Added missing <c>SearchBuilder.Class</c> overload. Added search timeout parameter to <c>Find()</c>.</description>
	/// </item>
	/// </list>
	/// </para>
	/// </remarks>
	public class MFSearchBuilder
	{
		/// <summary>
		/// The vault to which to construct the search condition.
		/// </summary>
		public Vault Vault
		{
			get;
			private set;
		}

		/// <summary>
		/// The conditions of the search built.
		/// </summary>
		public SearchConditions Conditions
		{
			get;
			private set;
		}

		/// <summary>
		/// Human readable representation of the built search filter.
		/// </summary>
		public string HumanReadable
		{
			get
			{
				StringBuilder b = new StringBuilder();
				foreach (SearchCondition condition in this.Conditions)
				{
					string def = "???";
					// Turns the enum name into a short operator label by cutting off the type
					// prefix, e.g. "MFConditionTypeEqual" becomes "Equal".
					string op = Enum.GetName(typeof(MFConditionType), condition.ConditionType).Substring( "MFConditionType".Length );
					TypedValue val = condition.TypedValue;
					if (condition.Expression.Type == MFExpressionType.MFExpressionTypeStatusValue)
					{
						MFStatusType statusType = condition.Expression.DataStatusValueType;
						// Same prefix-stripping as the operator, e.g. "MFStatusTypeDeleted"
						// becomes "Deleted".
						def = statusType.ToString().Substring("MFStatusType".Length);
						if (condition.Expression.DataStatusValueType == MFStatusType.MFStatusTypeObjectTypeID)
						{
							def = "Object Type(s)";
							// Object type lookups usually carry no display text, so names are
							// filled in from the value list; any failure leaves the "Object
							// Type(s)" label and the raw value.
							try
							{
								var multilookup = val.GetValueAsLookups();
								foreach (Lookup lookup in multilookup)
								{
									if (string.IsNullOrEmpty(lookup.DisplayValue))
									{
										var oType = this.Vault.ValueListOperations.GetValueList(lookup.Item);
										lookup.DisplayValue = oType.NameSingular;
									}
								}
								// Works on a clone so that the condition held in Conditions keeps
								// its original value and only the printed text changes.
								val = val.Clone();
								val.SetValueToMultiSelectLookup(multilookup);
							}
							catch (Exception ){}
						}
					}
					else if (condition.Expression.Type == MFExpressionType.MFExpressionTypePropertyValue)
					{
						// Property names are looked up in the vault only to label the output; if
						// the lookup fails the "???" label is kept instead of throwing.
						try
						{
							var pdef = this.Vault.PropertyDefOperations.GetPropertyDef(condition.Expression.DataPropertyValuePropertyDef);
							def = string.Format("{0} (PD:{1})", pdef.Name, pdef.ID );
						}
						catch (Exception ){}
					}
					else if (condition.Expression.Type == MFExpressionType.MFExpressionTypeTypedValue)
					{
						try
						{
							var vlist = condition.Expression.DataTypedValueValueList;
							var oType = this.Vault.ValueListOperations.GetValueList(vlist);
							def = string.Format("{0} (VL:{1})", oType.NameSingular, vlist);
						}
						catch (Exception ){}
					}
					else if (condition.Expression.Type == MFExpressionType.MFExpressionTypeFileValue)
					{
						// Prefixes "File" when the stripped name lacks it, so each file condition
						// reads as a file field in the output.
						def = condition.Expression.DataFileValueType.ToString().Substring( "MFFileValueType".Length );
						if (!def.Contains("File"))
						{
							def = "File" + def;
						}
					}
					else if (condition.Expression.Type == MFExpressionType.MFExpressionTypePermissions)
					{
						// Only "MF" is stripped here, so the rest of the enum name, including its
						// type part, stays in the label.
						def = condition.Expression.DataPermissionsType.ToString().Substring( "MF".Length );
					}
					else if (condition.Expression.Type == MFExpressionType.MFExpressionTypeAnyField)
					{
						def = "(Any Field)";
					}
					else if (condition.Expression.Type == MFExpressionType.MFExpressionTypeObjectIDSegment)
					{
						def = "(Object ID Segment)";
					}
					// Lookups without display text are printed as "(Type:t,ID:i,Ver:v)"; Type
					// appears only when it is 0 or more and Ver only when it is not -1, so a bare
					// item 5 prints as "(ID:5)".
					if (val.DataType == MFDataType.MFDatatypeLookup ||
					    val.DataType == MFDataType.MFDatatypeMultiSelectLookup)
					{
						var multilookup = val.GetValueAsLookups();
						foreach (Lookup lookup in multilookup)
						{
							if (string.IsNullOrEmpty(lookup.DisplayValue))
							{
								List<string> ls = new List<string>(3)
									{ string.Format("ID:{0}", lookup.Item) };
								if (lookup.ObjectType >= 0)
									ls.Insert( 0, string.Format("Type:{0}", lookup.ObjectType) );
								if (lookup.Version != -1)
									ls.Add( string.Format("Ver:{0}", lookup.Version) );
								lookup.DisplayValue = "(" + string.Join(",",ls) + ")";
							}
						}
						// Cloned again for the same reason as above; the stored condition is never
						// changed by building this text.
						val = val.Clone();
						val.SetValueToMultiSelectLookup(multilookup);
					}
					// Each condition gives one line, "definition operator value"; "???" stays when
					// the expression type is not handled or a lookup above failed.
					b.AppendFormat( "{0} {1} {2}\n", def, op, val.DisplayValue );
				}
				return b.ToString();
			}
		}

		/// <summary>
		/// The filter string corresponding to this search builder.
		/// </summary>
		public string FilterString
		{
			get
			{
				return this.Conditions.GetAsExportedSearchString( MFSearchFlags.MFSearchFlagNone );
			}
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public MFSearchBuilder(Vault vault, string conditions)
			: this(vault)
		{
			// A null string leaves the conditions empty; a non-null string is parsed and added
			// after the empty set made by the vault-only constructor.
			if (conditions != null)
				this.Conditions.AppendFromExportedSearchString( conditions );
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public MFSearchBuilder(Vault vault, SearchConditions conditions)
			: this( vault )
		{
			// Copies the given conditions, so later builder calls do not change the caller's
			// collection, and the reverse.
			if (conditions != null)
				this.Conditions = conditions.Clone();
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public MFSearchBuilder(Vault vault)
		{
			// Every other member goes through Vault, so a null vault is refused here rather than
			// failing on first use.
			if (vault == null)
				throw new ArgumentNullException( "vault" );
			this.Vault = vault;
			this.Conditions = new SearchConditionsClass();
		}

		/// <summary>
		/// Creates a property search condition of the specified property and value(s).
		/// </summary>
		public MFSearchBuilder Property(object property, MFDataType dataType, MFIdentifier[] value)
		{
			// Only the IDs of the identifiers are passed on, as an int array given as object so
			// that the value form of the overload is picked.
			return this.Property(property, dataType, (object) value.Select(mfi => mfi.ID).ToArray());
		}

		/// <summary>
		/// Creates a property search condition of the specified property and value(s).
		/// </summary>
		public MFSearchBuilder Property(MFIdentifier property, MFDataType dataType, object value)
		{
			// Resolves a name, alias or ID to the property definition ID, and adds an equality
			// condition to the existing ones.
			var pdId = this.Vault.ResolveID( typeof( PropertyDef ), property );
			Conditions.AddPropertyCondition(pdId, MFConditionType.MFConditionTypeEqual, dataType, value);
			return this;
		}

		/// <summary>
		/// Creates a property search condition of the specified property and value(s).
		/// </summary>
		[Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
		public MFSearchBuilder Property(object property, MFDataType dataType, object value)
		{
			// The raw value is resolved to a property ID first, then passed to the MFIdentifier
			// overload, which resolves it again.
			return this.Property( (MFIdentifier) this.Vault.ResolveID( typeof( PropertyDef ), property ), dataType, value );
		}

		/// <summary>
		/// Creates a property search condition of the specified property and value(s).
		/// </summary>
		public MFSearchBuilder Property(MFIdentifier property, TypedValue value)
		{
			var pdId = this.Vault.ResolveID( typeof( PropertyDef ), property );
			Conditions.AddPropertyCondition(pdId, MFConditionType.MFConditionTypeEqual, value);
			return this;
		}

		/// <summary>
		/// Creates a property search condition of the specified property and value(s).
		/// </summary>
		[Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
		public MFSearchBuilder Property(object property, TypedValue value)
		{
			return this.Property( (MFIdentifier) this.Vault.ResolveID( typeof( PropertyDef ), property ), value );
		}
		
		/// <summary>
		/// Creates a property search condition of the specified property and value(s), where
		/// the property's value is not of the specified value.
		/// </summary>
		/// <remarks>Use <see cref="PropertyNotMissing"/> to search for items where the property has any
		/// value set.</remarks>
		public MFSearchBuilder PropertyNot(MFIdentifier property, MFDataType dataType, object value)
		{
			var pdId = this.Vault.ResolveID( typeof( PropertyDef ), property );
			Conditions.AddPropertyCondition(pdId, MFConditionType.MFConditionTypeNotEqual, dataType, value);
			return this;
		}

		/// <summary>
		/// Creates a property search condition of the specified property and value(s), where
		/// the property's value is not of the specified value.
		/// </summary>
		/// <remarks>Use <see cref="PropertyNotMissing"/> to search for items where the property has any
		/// value set.</remarks>
		[Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
		public MFSearchBuilder PropertyNot(object property, MFDataType dataType, object value)
		{
			return this.PropertyNot( (MFIdentifier) this.Vault.ResolveID( typeof( PropertyDef ), property ), dataType, value );
		}

		/// <summary>
		/// Creates a property search condition, where the property has any value set (is not missing value).
		/// </summary>
		public MFSearchBuilder PropertyNotMissing(MFIdentifier property)
		{
			var pdId = this.Vault.ResolveID( typeof( PropertyDef ), property );
			// Marks "has any value": a boolean true tested with does-not-contain-any-bitwise
			// matches only objects whose property is not empty.
			Conditions.AddPropertyCondition(pdId, MFConditionType.MFConditionTypeDoesNotContainAnyBitwise, MFDataType.MFDatatypeBoolean, true);
			return this;
		}

		/// <summary>
		/// Creates a property search condition, where the property has any value set (is not missing value).
		/// </summary>
		[Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
		public MFSearchBuilder PropertyNotMissing(object property)
		{
			return this.PropertyNotMissing( (MFIdentifier) this.Vault.ResolveID( typeof( PropertyDef ), property ) );
		}
		
		/// <summary>
		/// Creates a status search condition of the specified status and value.
		/// </summary>
		public MFSearchBuilder Status(MFStatusType sType, MFDataType dType, object v)
		{ 
			Conditions.AddStatusCondition(sType, MFConditionType.MFConditionTypeEqual, dType, v);
			return this;
		}

		/// <summary>
		/// Creates a status search condition of the specified status and value, where
		/// the status is not of the specified value.
		/// </summary>
		public MFSearchBuilder StatusNot(MFStatusType sType, MFDataType dType, object v)
		{ 
			Conditions.AddStatusCondition(sType, MFConditionType.MFConditionTypeNotEqual, dType, v);
			return this;
		}

		/// <summary>
		/// Creates a property search condition, for a lookup property which references
		/// the specified object.
		/// </summary>
		public MFSearchBuilder References(MFIdentifier property, MFIdentifier item)
		{
			// Only the item ID is used; the object type is not part of this condition.
			int itemId = this.Vault.ResolveItem( item ).ID;
			this.Property( property, MFDataType.MFDatatypeLookup, itemId );
			return this;
		}
		
		/// <summary>
		/// Creates a property search condition, for a lookup property which references
		/// the specified object.
		/// </summary>
		[Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
		public MFSearchBuilder References(object property, object item)
		{
			var pInfo = (MFIdentifier) this.Vault.ResolveID( typeof( PropertyDef ), property );
			int itemId = this.Vault.ResolveItem( item ).ID;
			return this.References( pInfo, (MFIdentifier) itemId );
		}

		/// <summary>
		/// Creates a property search condition, for a lookup property which references
		/// the specified exact object version.
		/// </summary>
		/// <param name="property">Property which has the reference</param>
		/// <param name="objver">Referenced object</param>
		[Obsolete( "Use ReferencesExactVersion instead." )]
		public MFSearchBuilder References(MFIdentifier property, ObjVer objver)
		{
			return this.ReferencesExactVersion( property, objver );
		}

		/// <summary>
		/// Creates a property search condition, for a lookup property which references
		/// the specified exact object version.
		/// </summary>
		/// <param name="property">Property which has the reference</param>
		/// <param name="objver">Referenced object</param>
		public MFSearchBuilder ReferencesExactVersion(MFIdentifier property, ObjVer objver)
		{
			// Carrying the version in the lookup ties the match to that exact object version, not
			// to the object as a whole.
			var lookup = new LookupClass
			{
				Item = objver.ID,
				ObjectType = objver.Type,
				Version = objver.Version
			};
			var tv = new TypedValueClass();
			tv.SetValueToLookup( lookup );
			this.Property( property, tv );
			return this;
		}
		
		/// <summary>
		/// Creates a property search condition, for a lookup property which references
		/// the specified exact object version.
		/// </summary>
		[Obsolete( "Use ReferencesExactVersion instead." )]
		public MFSearchBuilder References(object property, ObjVer objver)
		{
			return this.ReferencesExactVersion( this.Vault.ResolveID( typeof( PropertyDef ), property ), objver );
		}

		/// <summary>
		/// Creates a search condition, for any lookup property which references
		/// the specified object.
		/// </summary>
		public MFSearchBuilder ReferencesWithAnyProperty(ObjID objId)
		{
			return this.ReferencesWithAnyProperty( new MFIdentifier( objId ), null );
		}

		/// <summary>
		/// Creates a search condition, for any lookup property which references
		/// the specified object.
		/// </summary>
		public MFSearchBuilder ReferencesWithAnyProperty(MFIdentifier item, MFIdentifier objType = null)
		{
			var objId = this.Vault.ResolveItem( item );
			// A type given by the caller is used only when the item itself did not resolve one;
			// without a type the condition cannot be built, so it throws.
			if (objId.Type == -1 && objType != null)
				objId.Type = this.Vault.ResolveID( typeof( ObjType ), objType );
			if (objId.Type == -1)
				throw new Exception( "Object type or value list for item could not be resolved." );
			SearchCondition condition = new SearchConditionClass();
			// The lookup targets the value list of the item's type rather than one property, which
			// is what makes any property that references the object match.
			condition.Expression.SetTypedValueExpression(
				MFDataType.MFDatatypeLookup, objId.Type,
				MFParentChildBehavior.MFParentChildBehaviorNone, null
			);
			condition.ConditionType = MFConditionType.MFConditionTypeEqual;
			condition.TypedValue.SetValue( MFDataType.MFDatatypeLookup, objId.ID );
			// Index -1 adds the condition at the end of the collection.
			this.Conditions.Add( -1, condition );
			return this;
		}

		/// <summary>
		/// Creates a search condition, for any lookup property which references
		/// the specified object.
		/// </summary>
		[Obsolete( "Use overload with MFIdentifier type parameter(s) instead." )]
		public MFSearchBuilder ReferencesWithAnyProperty(object item)
		{
			var objId = this.Vault.ResolveItem( item );
			if (objId.Type == -1)
				throw new Exception( "Object type or value list for item could not be resolved." );
			SearchCondition condition = new SearchConditionClass();
			condition.Expression.SetTypedValueExpression(
				MFDataType.MFDatatypeLookup, objId.Type,
				MFParentChildBehavior.MFParentChildBehaviorNone, null
				);
			condition.ConditionType = MFConditionType.MFConditionTypeEqual;
			condition.TypedValue.SetValue( MFDataType.MFDatatypeLookup, objId.ID );
			this.Conditions.Add( -1, condition );
			return this;
		}
		
		/// <summary>
		/// Creates a search condition, for any property which references
		/// the specified exact object version.
		/// </summary>
		[Obsolete("Use ReferencesExactVersionWithAnyProperty or ReferencesWithAnyProperty( ObjID ) instead.")]
		public MFSearchBuilder ReferencesWithAnyProperty(ObjVer objver)
		{
			return this.ReferencesExactVersionWithAnyProperty( objver );
		}

		/// <summary>
		/// Creates a search condition, for any property which references
		/// the specified exact object version.
		/// </summary>
		public MFSearchBuilder ReferencesExactVersionWithAnyProperty(ObjVer objver)
		{
			var lookup = new LookupClass
			{
				Item = objver.ID,
				ObjectType = objver.Type,
				Version = objver.Version
			};
			var tv = new TypedValueClass();
			tv.SetValueToLookup( lookup );
			// Searches any property whose lookup uses the object type of objver.
			Conditions.AddAnyPropertyCondition(objver.Type, MFConditionType.MFConditionTypeEqual, tv);
			return this;
		}

		/// <summary>
		/// Creates a property search condition for searching by object type.
		/// </summary>
		/// <param name="objType">Object type name or alias.</param>
		public MFSearchBuilder ObjType(MFIdentifier objType)
		{
			var otId = this.Vault.ResolveID( typeof( ObjType ), objType );
			Conditions.ObjectTypeID(otId);
			return this;
		}

		/// <summary>
		/// Creates a property search condition for searching by object type.
		/// </summary>
		/// <param name="objType">Object type name/ID or the object type's alias.</param>
		[Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
		public MFSearchBuilder ObjType(object objType)
		{
			return this.ObjType( (MFIdentifier) this.Vault.ResolveID( typeof( ObjType ), objType ) );
		}

		/// <summary>
		/// Creates a search condition for searching by object ID.
		/// </summary>
		/// <param name="item">Object.</param>
		public MFSearchBuilder Object(MFIdentifier item)
		{
			var otId = this.Vault.ResolveItem(item);
			Conditions.ObjectID(otId.ID);
			return this;
		}

		/// <summary>
		/// Creates a search condition for searching by object ID.
		/// </summary>
		/// <param name="id">Object.</param>
		[Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
		public MFSearchBuilder Object(object id)
		{
			return this.Object( (MFIdentifier) this.Vault.ResolveItem( id ).ID );
		}
		
		/// <summary>
		/// Creates a search condition which excludes the specified object.
		/// </summary>
		/// <param name="item">Object.</param>
		public MFSearchBuilder NotObject(MFIdentifier item)
		{
			var otId = this.Vault.ResolveItem(item);
			Conditions.NotObjectID(otId.ID);
			return this;
		}

		/// <summary>
		/// Creates a search condition which excludes the specified object.
		/// </summary>
		/// <param name="id">Object.</param>
		[Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
		public MFSearchBuilder NotObject(object id)
		{
			return this.NotObject( (MFIdentifier) this.Vault.ResolveItem( id ).ID );
		}

		/// <summary>
		/// Creates a property search condition for searching by object class.
		/// </summary>
		public MFSearchBuilder Class(MFIdentifier objClass)
		{
			var ocId = this.Vault.ResolveID( typeof( ObjectClass ), objClass );
			Conditions.ObjectClassID(ocId);
			return this;
		}

		/// <summary>
		/// Creates a property search condition for searching by object class.
		/// </summary>
		[Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
		public MFSearchBuilder Class(object objClass)
		{
			return this.Class( (MFIdentifier) this.Vault.ResolveID( typeof( ObjectClass ), objClass ) );
		}
		
		/// <summary>
		/// Creates a status search condition for searching by deleted status.
		/// </summary>
		public MFSearchBuilder Deleted(bool deleted)
		{
			// Deleted objects are matched only when deleted is true; false keeps them out of the
			// results.
			return this.Status( MFStatusType.MFStatusTypeDeleted, MFDataType.MFDatatypeBoolean, deleted );
		}

		/// <summary>
		/// Creates a property search condition for searching by record status (determined based on
		/// "M-Files.ComplianceKit.IsRecord" property.
		/// </summary>
		public MFSearchBuilder Record(bool record)
		{
			// Looks up the property by its alias, so the vault must define this alias or resolving
			// it fails.
			return this.Property( "M-Files.ComplianceKit.IsRecord", MFDataType.MFDatatypeBoolean, record );
		}

		/// <summary>
		/// Executes the search and returns the results.
		/// </summary>
		/// <param name="searchTimeoutInSeconds">Search timeout in seconds.</param>
		public ObjectSearchResults Find(
			MFSearchFlags searchFlags = MFSearchFlags.MFSearchFlagReturnLatestVisibleVersion,
			bool sort = false,
			int maxResults = 0,
			int searchTimeoutInSeconds = 60
		)
		{
			// A maxResults of 0 is passed through unchanged to the server call.
			return this.Vault.ObjectSearchOperations.SearchForObjectsByConditionsEx( this.Conditions, searchFlags, sort, maxResults, searchTimeoutInSeconds );
		}

		/// <summary>
		/// Executes the search and returns the results.
		/// </summary>
		/// <param name="searchTimeoutInSeconds">Search timeout in seconds.</param>
		public List<ObjVerEx> FindEx(
			MFSearchFlags searchFlags = MFSearchFlags.MFSearchFlagReturnLatestVisibleVersion,
			bool sort = false,
			int maxResults = 0,
			int searchTimeoutInSeconds = 60
		)
		{
			var results = Find( searchFlags, sort, maxResults, searchTimeoutInSeconds );
			// Returns an empty list rather than building a pager over no results.
			if (results.Count == 0)
				return new List<ObjVerEx>();
			// Loads the full objects in pages of 500 results each, so a large result set is
			// fetched in several batches instead of all at once.
			SearchResultsPager p = new SearchResultsPager( this.Vault, results, 500 );
			return p.GetAllObjects().ToList();
		}
		
		/// <summary>
		/// Executes the search and returns the results.
		/// </summary>
		/// <param name="searchTimeoutInSeconds">Search timeout in seconds.</param>
		public ObjVerEx FindOneEx(
			MFSearchFlags searchFlags = MFSearchFlags.MFSearchFlagReturnLatestVisibleVersion,
			int searchTimeoutInSeconds = 60
		)
		{
			// Asks the server for at most one result and does no sorting, so which object comes
			// back when several match is not fixed by this method.
			var results = Find( searchFlags, false, 1, searchTimeoutInSeconds );
			if (results.Count > 0)
				return new ObjVerEx( this.Vault, results[ 1 ] );
			// An empty search returns null rather than throwing, so callers must check for null.
			return null;
		}
	}

	/// <summary>
	/// Thrown when an item is searched for but not found.
	/// </summary>
	public class NotFoundException
		: Exception
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public NotFoundException()
			: base( global::SolviVio.Resources.TextResources.NotFoundException )
		{ }
	}
}
