using SolviVio.Configuration.JsonAdaptor;
using SolviVio.Configuration.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.Serialization;
using System.Resources;
using System.Web;
using SolviVio.Configuration.JsonEditor.ResourceHandling;

namespace SolviVio.Configuration
{
	public partial class MetadataStructureValidator
		: IMetadataStructureValidator
	{

		#region Constructors

		/// <summary>
		/// A simple constructor that initializes the object.
		/// </summary>
		public MetadataStructureValidator()
		{
		}

		#endregion Constructors

		#region Validation Methods

		/// <summary>
		/// Member types that are never collected for validation.
		/// </summary>
		protected static IEnumerable<Type> unacceptableTypes = new List<Type>
		{
			typeof( System.Type ),
		};

		/// <summary>
		/// Simple validation entry method without custom messages
		/// </summary>
		/// <param name="item">Item to be validated.</param>
		/// <param name="validationResult">Validation results will be written here.</param>
		/// <returns>True if the item was successfully validated.</returns>
		public virtual bool ValidateItem( MFilesAPI.Vault vault, string configurationId, object item, ValidationResultBase validationResult, Assembly[] containingAssemblies = null, int level = 15 )
		{
			var tmp = new TemporaryConfiguration( null )
			{
				ConfigurationId = configurationId,
			};
			return ValidateItem( vault, tmp, item, validationResult, containingAssemblies, level );
		}

		/// <summary>
		/// Simple validation entry method without custom messages
		/// </summary>
		/// <param name="item">Item to be validated.</param>
		/// <param name="validationResult">Validation results will be written here.</param>
		/// <param name="resourceManager">Resource manager for the configuration in question.</param>
		/// <returns>True if the item was successfully validated.</returns>
		/// <remarks>If no resource manager is provided, basic messages will be displayed instead of localized ones.</remarks>
		public virtual bool ValidateItem( MFilesAPI.Vault vault, string configurationId, object item, ValidationResultBase validationResult, ResourceManager resourceManager, Assembly[] containingAssemblies = null, int level = 15 )
		{
			var tmp = new TemporaryConfiguration( resourceManager )
			{
				ConfigurationId = configurationId,
			};
			return ValidateItem( vault, tmp, item, validationResult, containingAssemblies, level );
		}

		/// <summary>
		/// Simple validation entry method with configuration and configuration resource manager
		/// </summary>
		/// <param name="item">Item to be validated.</param>
		/// <param name="validationResult">Validation results will be written here.</param>
		/// <param name="configuration">The configuration who's metadata structure elements are being validated.</param>
		/// <returns>True if the item was successfully validated.</returns>
		/// <remarks>If no resource manager is provided, basic messages will be displayed instead of localized ones.</remarks>
		public virtual bool ValidateItem( MFilesAPI.Vault vault, IConfiguration configuration, object item,
		                                  ValidationResultBase validationResult, Assembly[] containingAssemblies = null, int level = 15 )
		{
			if ( item == null )
				throw new ArgumentNullException( "item" );

			if ( null == containingAssemblies )
			{
				if ( item is System.Type )
					containingAssemblies = new Assembly[] { (item as Type).Assembly };
				else
					containingAssemblies = new Assembly[] { item.GetType().Assembly };
			}

			// Visited items are tracked by reference identity, not Equals, so two distinct objects
			// that compare equal are both validated, while a cycle or a shared instance reached
			// twice is validated once and stops the recursion from looping.
			var handledItems = new HashSet<object>( new ReferenceEqualityComparer() );
			// Validation starts with no parent and no member, so the root item gets no
			// member-level attribute checks; only attributes declared on its type apply.
			return ValidateItemInternal( vault, configuration, item, validationResult, null, null, level, containingAssemblies, handledItems );
		}

		/// <summary>
		/// Validation entry method
		/// </summary>
		/// <remarks>If no resource manager is provided, basic messages will be displayed instead of localized ones.</remarks>
		protected virtual bool ValidateItemInternal( MFilesAPI.Vault vault, IConfiguration configuration, object item, ValidationResultBase validationResult, object parent,
			MemberInfo member, int level, Assembly[] containingAssemblies, HashSet<object> handledItems )
		{
			// Depth is a hard guard: each step into a child value passes level - 1, so with the
			// default 15 a structure nested deeper than 15 levels throws instead of being partly
			// validated.
			if ( level <= 0 )
				throw new Exception( TextResources.ValidationProtectionException );

			// An item already visited counts as valid here, because its findings were reported the
			// first time it was reached.
			if ( handledItems.Contains( item ) )
			{
				return true;
			}

			// Null is never added, so every null member value is still checked for being required.
			if ( item != null )
			{
				bool shouldAdd = true;
				// Empty strings are not tracked, since one interned empty string can appear in
				// many members and would otherwise be validated only at its first place.
				if ( item is string && String.IsNullOrEmpty( ( item as string ) ) )
					shouldAdd = false; // String.Empty can be interned, which may result in unexpected behavior here.

				if ( shouldAdd )
					handledItems.Add( item );
			}

			bool result = false;

			// Make sure to get type information, not actual type information (e.g. System.Type instead of type specified inside System.Type).
			// For convenience, internal variables will be called objType in this method, even if they are strictly speaking only type definitions.
			var objType = item as Type;
			// A Type passed as the item means static analysis of that type; otherwise the runtime
			// type of the value is used.
			if ( null == objType && item != null )
				objType = item.GetType();

			// For a null value the declared field or property type stands in, so attributes on
			// that type and required checks still run.
			if ( null == objType && member != null )
			{
				if ( member.MemberType == MemberTypes.Field )
				{
					objType = ( ( FieldInfo ) member ).FieldType;
				}
				else if ( member.MemberType == MemberTypes.Property )
				{
					objType = ( ( PropertyInfo ) member ).PropertyType;
				}
			}

			if ( objType != null )
			{
				bool knownType = false;

				// Numeric, boolean and identifier types, JSON adaptor types from the namespace of
				// SearchConditionsJA, and any IEnumerable are handled regardless of which assembly
				// defines them.
				if ( objType == typeof( MFIdentifier ) || objType == typeof( bool ) || objType == typeof( bool? )
					|| objType == typeof( short ) || objType == typeof( short? ) || objType == typeof( int ) || objType == typeof( int? ) || objType == typeof( long ) || objType == typeof( long? )
					|| objType == typeof( ushort ) || objType == typeof( ushort? ) || objType == typeof( uint ) || objType == typeof( uint? ) || objType == typeof( ulong ) || objType == typeof( ulong? )
					|| objType == typeof( float ) || objType == typeof( float? ) || objType == typeof( double ) || objType == typeof( double? )
					|| objType == typeof( decimal ) || objType == typeof( decimal? ) )
					knownType = true;
				else if ( objType.Namespace == typeof( SearchConditionsJA ).Namespace || objType.GetInterfaces().Contains( typeof( System.Collections.IEnumerable ) ) )
					knownType = true;

				// Any other type is only walked when it comes from one of the containing
				// assemblies; types from elsewhere count as valid and their members are not
				// visited.
				if ( !knownType )
				{
					// We might know more details about the type, let's see if that's the case.
					var inCurrentAssemblies = false;
					foreach ( var loopAssembly in containingAssemblies )
					{
						if ( objType.Assembly == loopAssembly )
						{
							inCurrentAssemblies = true;
							break;
						}
					}

					if ( !inCurrentAssemblies )
						return true; // Unknown types are never considered invalid since we can't be sure that they aren't in use.
				}
			}

			// result is still false here, so a delegate always counts as valid.
			if ( item is System.Delegate )
				return !result; // Delegates are run-time-only constructs, we can't really validate them. Just eat them up and report result.

			// If member isn't the item being validated directly, check some attributes.
			if ( member != null && member != item )
			{
				// Check whether more information about the validated thing is given on the validated element...
				var attributes = member.GetCustomAttributes( typeof( VaultElementReferenceAttribute ), true );
				if ( attributes != null )
				{
					foreach ( VaultElementReferenceAttribute attribute in attributes )
					{
						var attributeType = attribute.GetType();

						bool valid = false;

						// Dispatch is on the exact attribute type, so a subclass of one of these
						// attributes matches no branch and counts as valid.
						if ( attributeType == typeof( MFAssociatedPropertyAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFAssociatedPropertyAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFClassAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFClassAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFClassGroupAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFClassGroupAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFNamedACLAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFNamedACLAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFObjectAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFObjectAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFObjTypeAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFObjTypeAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFPropertyDefAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFPropertyDefAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFSkipAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFSkipAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFStateAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFStateAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFStateTransitionAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFStateTransitionAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFUserGroupAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFUserGroupAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFValueListAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFValueListAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFValueListItemAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFValueListItemAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFViewAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFViewAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFWorkflowAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFWorkflowAttribute, item, parent, validationResult );

						// A failure is sticky: once result is true, later passing attributes
						// cannot clear it.
						result = !valid || result;
					}

					// Check validations that are specific to manageability client
					var configAttributes = member.GetCustomAttributes( typeof( JsonConfEditorAttribute ), true );
					if ( configAttributes != null )
					{
						foreach ( JsonConfEditorAttribute attribute in configAttributes )
						{
							// Editor attributes carry the value-level rules (required, length,
							// numeric range, search conditions) rather than vault references.
							result = !IsValid( vault, configuration, attribute as IJsonConfEditorAttr, item, parent, validationResult ) || result;
						}
					}
				}
			}

			// ...or read attributes from the validated type (can never be applied technically to Field, Property or Event)
			if ( objType == null )
				return !result;
			{
				// Type-level attributes are read for both instance and static analysis, inheriting
				// through base types.
				var attributes = objType.GetCustomAttributes( typeof( VaultElementReferenceAttribute ), true );
				if ( attributes != null )
				{
					foreach ( VaultElementReferenceAttribute attribute in attributes )
					{
						// A [Skip] attribute present within a type causes us to skip the whole type.
						if ( attribute is MFSkipAttribute )
							return true;

						var attributeType = attribute.GetType();

						bool valid = false;

						if ( attributeType == typeof( MFAssociatedPropertyAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFAssociatedPropertyAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFClassAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFClassAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFClassGroupAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFClassGroupAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFNamedACLAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFNamedACLAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFObjectAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFObjectAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFObjTypeAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFObjTypeAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFPropertyDefAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFPropertyDefAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFSkipAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFSkipAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFStateAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFStateAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFStateTransitionAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFStateTransitionAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFUserGroupAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFUserGroupAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFValueListAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFValueListAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFValueListItemAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFValueListItemAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFViewAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFViewAttribute, item, parent, validationResult );
						else if ( attributeType == typeof( MFWorkflowAttribute ) )
							valid = IsValid( vault, configuration, attribute as MFWorkflowAttribute, item, parent, validationResult );

						result = !valid || result;
					}

					// Check validations that are specific to manageability client
					var configAttributes = objType.GetCustomAttributes( typeof( JsonConfEditorAttribute ), true );
					if ( configAttributes != null )
					{
						foreach ( JsonConfEditorAttribute attribute in configAttributes )
						{
							result = !IsValid( vault, configuration, attribute as IJsonConfEditorAttr, item, parent, validationResult ) || result;
						}
					}
				}
			}

			// Gather all children
			var children = GetChildren( item );

			// First, handle deprecation,
			// if we're validating actual values (not types) and the configuration supports validity flags.
			if ( ( configuration is IConfigurationValidityMask ) && ( item != objType ) )
			{
				foreach ( var childMember in children )
				{
					CheckAndProcessDeprecatedMember( configuration, item, childMember, validationResult, ref result );
				}
			}

			// Now check normal property values.
			foreach ( var childMember in children )
			{
				if ( childMember == null )
					continue;

				// label is the readable name used in messages; schemaName is the serialized key
				// used for the validation scope path.
				var label = GetMemberLabel( childMember, configuration?.ResourceManager );
				var schemaName = GetSchemaMemberName( childMember );

				// Every EnterScope here is paired with the ExitScope in the finally block,
				// including when an exception is caught and the loop continues.
				validationResult.EnterScope( schemaName );
				try
				{
					// Check if member is present (not null)
					var value = GetValue( childMember, item );

					if ( value != null )
					{
						// Never try and enumerate over strings; that never works right.
						var itemType = value.GetType();
						// Strings implement IEnumerable but are treated as single values, so they
						// get no index scope.
						bool isEnumerable = ( itemType != typeof( string ) ) && ( ( itemType.IsArray ) || ( itemType.GetInterface( "IEnumerable" ) != null ) );

						// A non-collection value comes back as a one-element list, so the loop
						// below handles single values and collections alike.
						var subValues = Items( value );
						for ( int index = 0; index < subValues.Count; index++ )
						{
							try
							{
								if ( isEnumerable )
									validationResult.EnterScope( string.Format( "{0}", ( object ) index ) );

								var subValue = subValues[ index ];

								// Check if null values appear in enumerable properties (never valid)
								if ( ( null == subValue ) && isEnumerable )
								{
									validationResult.ReportCustomFailure( configuration,
									                                      TextResources.NullValue,
									                                      ( MFIdentifier )( label + string.Format( "[{0}]", index ) ),
									                                      TextResources.NullValueInStructureIdentifierList,
									                                      true );

									result = true;
								}

								// The child is validated with this item as parent and the member
								// as context, one level deeper.
								result = ( !ValidateItemInternal( vault, configuration, subValue, validationResult, item, childMember, level - 1, containingAssemblies, handledItems ) ) || result;
							}
							catch ( Exception e )
							{
								result = true;
								validationResult.ReportException( configuration, e );
							}
							finally
							{
								if ( isEnumerable )
									validationResult.ExitScope();
							}
						}
					}
					else
					{
						// refName names the containing element in messages: the type name at the
						// root, else the label of the member that led here.
						var refName = member == null ? objType.Name : GetMemberLabel( member, configuration?.ResourceManager );

						// Check for required flags in all configfile viewer attributes.
						var isRequired = false;
						var attributes = childMember.GetCustomAttributes( typeof( JsonConfEditorAttribute ), true );
						foreach ( JsonConfEditorAttribute attribute in attributes )
						{
							if ( attribute.IsRequired )
							{
								isRequired = true;
								break;
							}
						}

						// Check for required flags in all structure elements
						if ( !isRequired )
						{
							attributes = childMember.GetCustomAttributes( typeof( VaultElementReferenceAttribute ), true );
							foreach ( VaultElementReferenceAttribute attribute in attributes )
							{
								if ( !attribute.AllowEmpty )
								{
									isRequired = true;
									break;
								}
							}
						}

						// Check for property with a required flag if we don't already know it to be required
						if ( !isRequired )
						{
							attributes = childMember.GetCustomAttributes( typeof( DataMemberAttribute ), true );
							foreach ( DataMemberAttribute attribute in attributes )
							{
								if ( attribute.IsRequired )
								{
									isRequired = true;
									break;
								}
							}
						}

						// Missing required values are always reported as required and validated
						// failures, independent of the attribute flags.
						if ( isRequired )
						{
							// Report that something went wrong
							validationResult.MissingValue( configuration, label, true, true, refName );
							result = true;
						}
						else
						{
							// If not clearly required, we can still be conditionally required.
							bool conditionMet = false;
							attributes = childMember.GetCustomAttributes( typeof( Validation.RequireWhenAttribute ), true );
							foreach ( Validation.RequireWhenAttribute attribute in attributes )
							{
								var conditions = attribute.GetConditions();
								foreach ( var condition in conditions )
								{
									if ( condition.IsRequired( item ) )
									{
										string message = "";
										if ( !string.IsNullOrWhiteSpace( condition.Description ) )
											message = string.Format( TextResources.MissingValueForInConditional, label, refName, condition.Description );
										else
											message = string.Format( TextResources.MissingValueForIn, label, refName );

										validationResult.ReportCustomFailure( configuration, TextResources.MissingValueType, label, message, true );
										result = true;
										conditionMet = true;
										break;
									}
								}

								if ( conditionMet )
									break;
							}
						}
					}
				}
				catch ( Exception e )
				{
					result = true;
					validationResult.ReportException( configuration, e );
					// The finally block still runs before the continue, so the scope is closed.
					continue;
				}
				finally
				{
					validationResult.ExitScope();
				}
			}

			return !result;
		}

		/// <summary>
		/// Reports deprecated members that are present in the configuration and maps their value
		/// onto the replacement member. Sets failed only when the deprecation is marked as an error
		/// or both keys were given. Throws ApplicationException when the deprecation declaration
		/// itself is inconsistent.
		/// </summary>
		protected void CheckAndProcessDeprecatedMember( IConfiguration configuration, object item, MemberInfo childMember, ValidationResultBase validationResult, ref bool failed )
		{
			Type itemType = item.GetType();
			var configurationValidityMask = configuration as IConfigurationValidityMask;

			// Validate field or property type if it's actually given
			var field = ( childMember as FieldInfo );
			var prop = ( childMember as PropertyInfo );
			Type childItemType = null;
			Type replacementType = null;
			if ( field != null )
				childItemType = field.FieldType;
			else if ( prop != null )
				childItemType = prop.PropertyType;
			else
				return; // Must be something else than field or property, can't verify it further.

			// First, check deprecation information
			var deprecatedAttr = ( ( childMember.GetCustomAttribute( typeof( MFDeprecatedAttribute ) ) as MFDeprecatedAttribute ) );
			// Only the MFDeprecated attribute declared on the member itself is considered.
			if ( deprecatedAttr != null )
			{
				// Check what replacement is defined and whether it actually exists
				MemberInfo replacementMember = null;
				FieldInfo replacementField = null;
				PropertyInfo replacementProp = null;

				// A replacement must name exactly one member of the item's runtime type. It may
				// not be deprecated itself, and it must have the same type or be an array of the
				// deprecated member's type.
				if ( !String.IsNullOrEmpty( deprecatedAttr.Replacement ) )
				{
					var replacementMemberArray = itemType.GetMember( deprecatedAttr.Replacement );
					if ( replacementMemberArray.Length != 1 ) // NOTE: In theory it'd be nice if we'd fall back to use the closest match,
						                                      // but that would require some CPU time and we don't want to consume that
						                                      // when our configurations actually are broken.
						throw new ApplicationException( string.Format( TextResources.ExceptionDeprecatedMemberReplacementMemberNotFoundOrUnambiguous,
																	   childMember.Name, deprecatedAttr.Replacement ) );

					replacementMember = replacementMemberArray[ 0 ];
					replacementField = replacementMember as FieldInfo;
					replacementProp = replacementMember as PropertyInfo;

					if ( null != replacementField )
						replacementType = replacementField.FieldType;
					else if ( null != replacementProp )
						replacementType = replacementProp.PropertyType;

					var replacementDeprecatedAttr = ( ( replacementMember.GetCustomAttribute( typeof( MFDeprecatedAttribute ) ) as MFDeprecatedAttribute ) );
					if ( replacementDeprecatedAttr != null )
						throw new ApplicationException( string.Format( TextResources.ExceptionDeprecatedMemberReplacementMemberDeprecatedToo, childMember.Name, deprecatedAttr.Replacement ) );

					// NOTE: We currently don't do verification that the replacement member kind matches
					// For example, obsolete properties vs. fields might not match up perfectly.
					if ( childItemType != replacementType )
					{
						// If the replacement type differs, we must only allow it if the replaced is an array of the target type
						// and the new one is of the target type itself. This let's you move this from a single value to an array.
						if ( !replacementType.IsArray || ( replacementType.GetElementType() != childItemType ) )
							throw new ApplicationException( string.Format( TextResources.ExceptionDeprecatedMemberReplacementMemberNotGood, childMember.Name, deprecatedAttr.Replacement ) );
					}
				}

				// Nothing is reported for a deprecated key that is absent from the configuration,
				// even if the member holds a default value.
				if ( configurationValidityMask.IsMemberDefined( item, childMember ) )
				{
					// If replacement given, we don't really care whether deprecated key is provided, both get mapped to the same thing.
					// Do the check and the handling.

					string message = deprecatedAttr.Message;
					// Resource string overrides everything else
					if ( !string.IsNullOrWhiteSpace( deprecatedAttr.MessageResourceId ) &&
						( configuration.ResourceManager != null ) )
					{
						var resourceString = configuration.ResourceManager.GetString( deprecatedAttr.MessageResourceId );
						if ( !string.IsNullOrWhiteSpace( resourceString ) )
							message = resourceString;
					}

					if ( string.IsNullOrWhiteSpace( message ) )
					{
						if ( string.IsNullOrWhiteSpace( deprecatedAttr.Replacement ) )
							message = TextResources.ConfigurationKeyDeprecated;
						else
							message = string.Format( TextResources.ConfigurationKeyDeprecatedWithReplacement, deprecatedAttr.Replacement );
					}

					// Report that this member is deprecated, and if it's anyway handled, the replaced and the replacement
					// member may not be provided simultaneously.
					validationResult.ReportCustomFailure( configuration, TextResources.CustomFailureTypeKey, childMember.Name, message );
					// Deprecation alone is only a warning unless IsError is set on the attribute.
					failed = failed || deprecatedAttr.IsError;

					if ( replacementMember != null )
					{
						string conflictMessage;
						// If both keys are present, the replacement's value is kept and the
						// deprecated one is ignored, so the result is deterministic and the
						// conflict is reported as a failure.
						if ( configurationValidityMask.IsMemberDefined( item, replacementMember ) )
						{
							// Ambiguous member, report error. Replaced value takes priority here, because we can't know what the user
							// was thinking and we must get deterministic results when values are ambiguous.
							conflictMessage = string.Format( TextResources.ConfigurationKeyDeprecatedWithReplacementUnambiguousValue, childMember.Name, replacementMember.Name );
							validationResult.ReportCustomFailure( configuration, TextResources.CustomFailureTypeKey, childMember.Name, conflictMessage );
							failed = true;
						}
						else
						{
							// Fill in the mapping
							var value = GetValue( childMember, item );

							if ( replacementField != null )
							{
								if ( childItemType == replacementType )
									replacementField.SetValue( item, value );
								else // Handle list case, we checked before that nothing else can ever be the case
								{
									// The array is created with the element type of the replacement
									// member, so it can be set onto a typed array member.
									Array newValue = Array.CreateInstance( childItemType, 1 );
									newValue.SetValue( value, 0 );
									replacementField.SetValue( item, newValue );
								}
							}
							else if ( replacementProp != null )
							{
								if ( childItemType == replacementType )
									replacementProp.SetValue( item, value );
								else
								{
									Array newValue = Array.CreateInstance( childItemType, 1 );
									newValue.SetValue( value, 0 );
									replacementProp.SetValue( item, newValue );
								}
							}
							else
							{
								// Should really never happen, we checked earlier to be sure.
								throw new ApplicationException( string.Format( TextResources.ExceptionDeprecatedMemberReplacementMemberNotGood,
																			   childMember.Name, deprecatedAttr.Replacement ) );
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Obtains the value of the field, property (parameterless only) or returns the member info.
		/// </summary>
		/// <param name="obj">The member (or identifier) whose value should be obtained.</param>
		/// <param name="parentObj">The object from which the value should be obtained.</param>
		/// <returns>
		/// The alias of an identifier, the value of a field or property, or the member itself when only a type is available.
		/// </returns>
		protected virtual object GetValue( object obj, object parentObj )
		{
			// Order matters: an identifier yields its alias, a field is read unless an instance
			// field is asked for on a Type, and any other member on a Type is returned as
			// metadata, before a property would be read.
			switch ( obj )
			{
				case MFIdentifier mfIdentifier:
					return mfIdentifier.Alias;
				case FieldInfo fieldInfo:
					// FieldInfo.GetValue( unknown type object ): Throws Argument exception if parent is wrong (parent obj or type).
					if ( ( parentObj is Type ) && !fieldInfo.IsStatic )
						return obj;
					else
						return fieldInfo.GetValue( parentObj );
				case object _ when parentObj is Type:
					return obj;
				case PropertyInfo propertyInfo:
					return propertyInfo.GetValue( parentObj, null ); // null = nonindexed property
				case MemberInfo memberinfo:
					return obj;
				default:
					return null;
			}
		}

		/// <summary>
		/// Returns the item or, if the item is a collection, all items within that collection.
		/// </summary>
		/// <returns>
		/// A list of items (if given collection) where the items are known from array, IEnumerable definition
		/// </returns>
		protected virtual List<object> Items( object obj )
		{
			List<object> list = new List<object>();

			// Null yields a one-element list holding null, so the caller still runs a single
			// validation pass for it.
			if ( null == obj )
			{
				list.Add( obj );
				return list;
			}

			var type = obj.GetType();
			// Sets yield an empty list, so their elements are never validated.
			if ( type.IsGenericType )
			{
				// Never enumerate over sets, they cause trouble because sorting everything
				// is part of enumerating. This converts everything to string keys which will
				// all of sudden be missing when fetching the items from run-time since the
				// object might have index 5 which actually gets mapped to 0.
				var genericType = type.GetGenericTypeDefinition();
				if ( ( genericType == typeof( ISet<> ) )
					|| ( genericType == typeof( HashSet<> ) ) )
					return list;
			}

			var searchConditions = obj as SearchConditionsJA;
			if ( null != searchConditions )
			{
				// Has to be dealt pretty much on its own due to oddities with its way of serializing and also how
				// it needs special treatment when checking property ids (valueless searches).
				if ( searchConditions.Count == 0 )
				{
					list.Add( "" );
					return list;
				}
			}

			if ( obj.GetType().GetInterface( "IEnumerable" ) != null &&
				!( obj is string ) )
			{
				try
				{
					// The cast to IEnumerable<object> works only for collections of reference
					// types. Collections of value types, such as List<int>, throw
					// InvalidCastException and then yield an empty list, so their elements are
					// skipped.
					foreach ( var item in ( IEnumerable<object> ) obj )
					{
						list.Add( item );
					}
				}
				catch ( InvalidCastException )
				{
				}
			}
			else
			{
				list.Add( obj );
			}

			return list;
		}

		/// <summary>
		/// Does reflection on the provided target to find all valid validation targets (and where possible, values) from it.
		/// </summary>
		/// <param name="target">The target for validation (can be either Type or an instance of an object to be validated.)</param>
		/// <returns>List of all reflected subobjects, including fields and properties (and when valid, nested types.)</returns>
		protected virtual List<MemberInfo> GetChildren( object target )
		{
			// Returns the members to validate next: nested types (static analysis only), then
			// properties, then fields, without MFSkip members and without members of type
			// System.Type.
			var objects = new List<MemberInfo>( );
			if ( null == target )
			{
				return objects;
			}

			// Get member variables and field definitions.
			// NOTE: Fields and properties will never be passed in directly, they're handled from parent level.
			if ( target is PropertyInfo )
				return objects;

			// MFIdentifiers aren't supported in full reflection (all possible root types covered), so we'll cut it off here.
			if ( target is MFIdentifier )
				return objects;

			// Handle target.GetType() differently when target is actually a type reference.
			var targetType = target as Type;
			bool run_time = false;
			// For an instance both static and instance members are collected; for a Type only
			// static members, since instance members have no value to read.
			if ( null == targetType )
			{
				// Metadata structure type or instance of it is being validated.
				targetType = target.GetType();
				run_time = true;
			}
			else
			{
				// Static analysis of type, use this for properties and fields.
				run_time = false;

				// Recurse nested types but only when static analysis is being applied.
				objects.AddRange( targetType.GetNestedTypes( ).Where( nt => !nt.IsDefined( typeof( System.Runtime.CompilerServices.CompilerGeneratedAttribute ), false ) ) );
			}

			// (Strings are considered value types analogously to floats and ints, so we can deal with them harmlessly in this way,
			// and don't really have to verify it further.)
			if ( target is string )
				return objects;

			// Handle remaining value types possibly not captured by the strings (it's safe to call this here if we're enumerating
			// something nested in something and it's an integer or enum - we'll just return right away.)
			if ( targetType.IsValueType )
				return objects;

			// Read properties
			var publicPrivateBindingFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
			if ( run_time )
				publicPrivateBindingFlags = publicPrivateBindingFlags | BindingFlags.Instance; // If we enumerate by type (static) we'll just look for static props, instances give use those plus instance ones

			foreach ( var prop in targetType.GetProperties( publicPrivateBindingFlags ) )
			{
				// Ignore things that we don't have any idea what they are.
				if ( unacceptableTypes.Contains( prop.PropertyType ) )
					continue;

				// Skip flags (and possibly anything inaccessible outside this class.)
				if ( prop.GetCustomAttributes( typeof( MFSkipAttribute ), true ).Length > 0 )
					continue;

				objects.Add( prop );
			}

			// Fields
			var staticPublicPrivateBindingFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetField;
			if ( run_time )
				staticPublicPrivateBindingFlags = staticPublicPrivateBindingFlags | BindingFlags.Instance;

			foreach ( var field in targetType.GetFields( staticPublicPrivateBindingFlags ) )
			{
				// Ignore things that we don't have any idea what they are.
				if ( unacceptableTypes.Contains( field.FieldType ) )
					continue;

				// Compiler-generated fields include auto-property backing fields; the property
				// itself is already collected above.
				var isCompilerGenerated = field.IsDefined( typeof( System.Runtime.CompilerServices.CompilerGeneratedAttribute ), false );

				// Skip flagged and compiler-generated members.
				// NOTE: Compiler-generated members cannot be skipped using the Skip attribute, they're skipped unconditionally.
				if ( field.GetCustomAttributes( typeof( MFSkipAttribute ), true ).Length > 0
					|| isCompilerGenerated )
					continue;

				objects.Add( field );
			}

			return objects;
		}

		/// <summary>
		/// Read the reference id from the given object.
		/// </summary>
		/// <remarks>In normal cases if atttribute is MFValueList and it has ValueList component set, that overrides the 'new' ValueList definition we
		/// pull from valuelist reference. The same is true for the references inside valuelist references (not implemented here based on differences in processing)</remarks>
		protected MFIdentifier GetIdentifier( MFilesAPI.Vault vault, object reference, VaultElementReferenceAttribute attribute )
		{
			MFIdentifier identifier = GetReferenceAsIdentifier( reference, attribute );
			identifier.Resolve( vault, attribute.AttributeType, true );
			return identifier;
		}

		/// <summary>
		/// Converts a raw reference into an identifier without resolving it. A null reference gives
		/// an empty identifier. Strings, ints and identifiers are used as given. Classes with
		/// RefMember are read through that member, which may throw ValidationInterruptedException
		/// when only a Type is available.
		/// </summary>
		protected MFIdentifier GetReferenceAsIdentifier( object reference, VaultElementReferenceAttribute attribute )
		{
			var identifier = new MFIdentifier( );

			// If reference isn't supplied, use default values
			if ( null == reference )
				return identifier;

			// Some small shortcuts
			if ( reference is MFIdentifier reference_as_identifier )
				return reference_as_identifier;

			// A static field reached as a member value has a readable constant value, even during
			// static analysis.
			if ( ( reference is FieldInfo referenceFieldInfo ) && referenceFieldInfo.IsStatic )
				return identifier.Set( referenceFieldInfo.GetValue( null ) );

			// We need special handling for generalized constants which don't care about what reference they're getting, if reference
			// is provided in the first place. This is a special case that needs to be discovered from from attribute only, because all over the place
			// we usually accept (string, int) configuration.
			if ( ( reference is string ) || ( reference is int ) || ( reference is MFIdentifier ) )
				return identifier.Set( reference );

			// Let's read the actual value to be used for identifier.
			var referenceType = reference as Type;
			if ( null == referenceType )
				referenceType = reference.GetType( );

			if ( ( referenceType.IsClass )
				 && ( null != attribute.RefMember )
				 && ( attribute.RefMember.Length > 0 ) )
			{
				var bindingType =
					BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

				// If we have a property, it takes priority over fields with the same name.
				var propInfo =
					referenceType.GetProperty( attribute.RefMember, bindingType )
					?? referenceType.GetProperties( bindingType ).Where( p => p.GetCustomAttributes<DataMemberAttribute>( ).FirstOrDefault( a => a.Name == attribute.RefMember ) != null ).FirstOrDefault( );

				// On a Type only static members can be read; an instance property is skipped here
				// and may end in ValidationInterruptedException below.
				if ( ( null != propInfo ) && ( propInfo.GetGetMethod( ).IsStatic || !( reference is Type ) ) )
				{
					object propValue = null;

					// GetValue auto-detects the parent type. - Parent type check is to eliminate literal calls for static property with a type name as parent.
					if ( propInfo.GetGetMethod( ).IsStatic )
						propValue = propInfo.GetValue( null, null ); // null = no parent, null = nonindexed property
					else
						propValue = propInfo.GetValue( reference, null ); // null = nonindexed property

					// Check if our type is MFIdentifier
					if ( propInfo.PropertyType == typeof( MFIdentifier ) && propValue != null )
						return (MFIdentifier) propValue;
					else
						return identifier.Set( propValue );
				}

				var fieldInfo = referenceType.GetField( attribute.RefMember, bindingType );
				if ( ( null != fieldInfo ) && ( fieldInfo.IsStatic || !( reference is Type ) ) )
				{
					if ( fieldInfo.IsStatic )
						return identifier.Set( fieldInfo.GetValue( null ) );
					else
						return identifier.Set( fieldInfo.GetValue( reference ) );
				}

				// This signals that the value cannot be known during static analysis rather than
				// that it is wrong; callers that catch it treat the reference as valid.
				if ( reference is Type ) // Instance member referenced from a type, the value can't be read.
					throw new ValidationInterruptedException();

				// RefMember and Reference not found, must be a bad specification of validator or buggy source code.
				throw new ApplicationException( String.Format( TextResources.MissingPropertyException, attribute.RefMember, reference ) );
			}
			else // Use given reference as identifier.
				return identifier.Set( reference );
		}

		/// <summary>
		/// Handles [MFWorkflow]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, MFWorkflowAttribute attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			// Each IsValid overload returns false only for a failure that counts; with Required
			// false findings are still reported, but true is returned.
			bool result = false;
			MFIdentifier workflow = null;
			try
			{
				// GetIdentifier also resolves the workflow against the vault, so Resolved below
				// reflects whether it exists.
				workflow = GetIdentifier( vault, reference, attribute );
			}
			catch ( ValidationInterruptedException )
			{
				return true;
			}

			if ( workflow.Empty )
			{
				if ( attribute.AllowEmpty )
					return true;
				else
				{
					string className = TextResources.Unknown;
					if ( parent != null )
					{
						Type type = parent as Type;
						if ( type == null && parent != null )
							type = parent.GetType( );

						// The class name of the parent is only used as context in the empty-value
						// report.
						className = type.FullName;
					}


					validationResult.EmptyValue( configuration,
					                             MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemWorkflow,
					                             workflow,
					                             attribute.Required,
					                             attribute.Validate,
					                             className );

					return !attribute.Required;
				}
			}

			if ( !workflow.Resolved )
			{
				validationResult.WorkflowMissing(
				 configuration, workflow, attribute.Required, attribute.Validate );

				return !attribute.Required;
			}

			validationResult.WorkflowFound( configuration, workflow, attribute.Required, attribute.Validate );

			// Each listed state is checked against this workflow by a synthetic MFStateAttribute,
			// with the workflow as parent.
			if ( attribute.States != null )
			{
				foreach ( object state in attribute.States )
				{
					var stateAttr = new MFStateAttribute( );
					stateAttr.Workflow = workflow;
					result = !IsValid( vault, configuration, stateAttr, state, workflow, validationResult ) || result;
				}
			}

			return !result;
		}

		/// <summary>
		/// Handles [MFView]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, MFViewAttribute attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			var view = GetIdentifier( vault, reference, attribute );

			if ( view.Empty )
			{
				if ( attribute.AllowEmpty )
					return true;
				else
				{
					string className = TextResources.Unknown;
					if ( parent != null )
					{
						Type type = parent as Type;
						if ( type == null && parent != null )
							type = parent.GetType( );

						className = type.FullName;
					}

					validationResult.EmptyValue( configuration,
					                             MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemView,
					                             view,
					                             attribute.Required,
					                             attribute.Validate,
					                             className );

					return !attribute.Required;
				}
			}

			if ( !view.Resolved )
			{
				validationResult.ViewMissing(
				 configuration, view, attribute.Required, attribute.Validate );

				return !attribute.Required;
			}

			validationResult.ViewFound( configuration, view, attribute.Required, attribute.Validate );

			return true;
		}

		/// <summary>
		/// Handles [MFValueList]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, MFValueListAttribute attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			var result = false;
			MFIdentifier valueList = null;
			try
			{
				valueList = GetIdentifier( vault, reference, attribute );
			}
			catch( ValidationInterruptedException )
			{
				return true;
			}

			if ( valueList.Empty )
			{
				if ( attribute.AllowEmpty )
					return true;
				else
				{
					string className = TextResources.Unknown;
					if ( parent != null )
					{
						Type type = parent as Type;
						if ( type == null && parent != null )
							type = parent.GetType( );

						className = type.FullName;
					}

					validationResult.EmptyValue( configuration,
					                             MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemValueListQualifiedItem,
					                             valueList,
					                             attribute.Required,
					                             attribute.Validate,
					                             className );

					return !attribute.Required;
				}
			}

			if ( false == valueList.Resolved )
			{
				validationResult.ValueListMissing( configuration, valueList, attribute.Required, attribute.Validate, null );

				return !attribute.Required;
			}

			// The value list exists once resolved; this second lookup checks what kind of list it
			// is.
			var valueListObjType = vault.ValueListOperations.GetValueList( valueList );

			// Lists that are real object types are rejected unless AllowObjTypes is set.
			if ( false == attribute.AllowObjTypes && valueListObjType.RealObjectType )
			{
				validationResult.ReportCustomFailure(
					configuration,
					MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemValueListQualifiedItem,
					valueList,
					TextResources.ErrorRealObjTypesNotAllowed,
					attribute.Required );

				return !attribute.Required;
			}

			if ( attribute.Items != null )
			{
				foreach ( object listItem in attribute.Items )
				{
					var listItemAttr = new MFValueListItemAttribute( );
					listItemAttr.ValueList = valueList;
					result = !IsValid( vault, configuration, listItemAttr, listItem, valueList, validationResult ) || result;
				}
			}

			// Found is reported even if some listed items failed; those failures are carried only
			// in the return value.
			validationResult.ValueListFound( configuration, valueList, attribute.Required, attribute.Validate );

			return !result;
		}

		/// <summary>
		/// Handles [MFValueListItem]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, MFValueListItemAttribute attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			MFIdentifier valueListRef = null;
			bool result = false;
			var parentType = parent as Type;
			if ( parentType == null && parent != null )
				parentType = parent.GetType( );

			// Where to look for the owning list, in order: the attribute's explicit ValueList, a
			// value-list attribute on the parent type, then the list of a property def declared on
			// the parent type.
			if ( ( attribute.ValueList != null ) && ( attribute.ValueList.ToString( ).Length > 0 ) )
			{
				valueListRef = new MFIdentifier( ).Set( attribute.ValueList ).Resolve( vault, typeof( MFilesAPI.ObjType ) );
			}
			else if ( null != parent )
			{
				foreach ( Attribute attr in parentType.GetCustomAttributes( ) )
				{
					// A [ValueList] attribute takes priority over a [PropertyDef] specification
					try
					{
						var valueList = attr as MFValueListAttribute;
						if ( valueList != null ) // strict check, no casting
						{
							valueListRef = GetIdentifier( vault, parent, valueList );
							break;
						}

						var propDef = attr as MFPropertyDefAttribute;
						if ( propDef != null )
						{
							if ( ( propDef.ValueList != null ) && ( propDef.ValueList.ToString( ).Length > 0 ) )
								valueListRef = new MFIdentifier( ).Set( propDef.ValueList ).Resolve( vault, typeof( MFilesAPI.ObjType ) );
							else
							{
								int propDefId = GetIdentifier( vault, parent, propDef ).Resolve( vault, typeof( MFilesAPI.PropertyDef ) ).ID;

								// An unresolved property def yields an empty identifier and the
								// loop moves on to the next attribute without a list.
								if ( propDefId == -1 )
								{
									valueListRef = new MFIdentifier( ); // invalid property def; don't link with one.
									continue;
								}

								MFilesAPI.PropertyDef propDefInstance = vault.PropertyDefOperations.GetPropertyDef( propDefId );
								// A property def not based on a value list leaves valueListRef
								// null, so a bare item ID then throws below.
								if ( propDefInstance.BasedOnValueList )
									valueListRef = new MFIdentifier( ).Set( propDefInstance.ValueList ).Resolve( vault, typeof( MFilesAPI.ObjType ) );
							}

							break;
						}
					}
					catch ( ValidationInterruptedException )
					{
						return true;
					}
				}
			}

			MFIdentifier item = GetReferenceAsIdentifier( reference, attribute );

			if ( item.Empty )
			{
				if ( attribute.AllowEmpty )
					return true;
				else
				{
					// FieldType of none means it's a valuelist object itself
					string fieldType = TextResources.TypeValuelistItem;

					validationResult.EmptyValue( configuration,
					                             MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemValueListQualifiedItem,
					                             valueListRef,
					                             attribute.Required,
					                             attribute.Validate,
					                             fieldType );

					return !attribute.Required;
				}
			}

			// A plain ID is only meaningful within a list, so it takes the owning list's ID.
			// Without a resolved list this is a declaration error and throws.
			if ( !item.IsGuid && !item.IsObjID )
			{
				if ( valueListRef != null && valueListRef.Resolved )
				{
					item.ValueList = valueListRef.ID;
				}
				else
				{
					throw new ApplicationException( String.Format( TextResources.ValuelistItemNeedList, item, parentType.FullName ) );
				}
			}

			// An object ID pointing at a different list is redirected to the owning list before
			// resolving.
			if ( item.IsObjID && !MFIdentifier.IsNullOrUnresolved( valueListRef ) && item.ValueList != valueListRef.ID )
			{
				// Try to automatically fix.
				item.ValueList = valueListRef.ID;
			}

			item.Resolve( vault, typeof( MFilesAPI.ValueListItem ), true );
			if ( item.Resolved )
			{
				var valueListItem = vault.ValueListItemOperations.GetValueListItemByIDEx( item.ValueList, item.ID );
				
				// A deleted item still resolves, so it is reported as missing with its name and
				// ID, and this always fails regardless of Required.
				if ( valueListItem.Deleted)
				{
					validationResult.ValueListItemMissing( configuration, ( MFIdentifier )( valueListItem.Name + " (" + item + ")" ), item.ValueList, attribute.Required, attribute.Validate );
					result = true;
				}
				else
				{
					validationResult.ValueListItemFound( configuration, item, item.ValueList, attribute.Required, attribute.Validate );
				}
			}
			else
			{
				validationResult.ValueListItemMissing( configuration, item, valueListRef, attribute.Required, attribute.Validate );
				result = attribute.Required;
			}

			// Even a found item fails when it belongs to a list other than the owning one, or when
			// the owning list cannot be resolved.
			if ( item.Resolved && ( valueListRef != null ) )
			{
				if ( valueListRef.Resolved )
				{
					if ( item.ValueList != valueListRef.ID )
					{
						validationResult.ValueListItemNotIn( configuration, item, valueListRef, attribute.Required, attribute.Validate );
						result = attribute.Required;
					}
				}
				else
				{
					string className = TextResources.UnknownValuelistText;
					if ( parent != null )
						className = parentType.FullName;

					validationResult.ValueListMissing( configuration, valueListRef, attribute.Required, attribute.Validate, className );
					result = attribute.Required;
				}
			}

			return !result;
		}

		/// <summary>
		/// Handles [MFUserGroup]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, MFUserGroupAttribute attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			var usergroup = GetIdentifier( vault, reference, attribute );

			if ( usergroup.Empty )
			{
				if ( attribute.AllowEmpty )
					return true;
				else
				{
					string className = TextResources.Unknown;
					if ( parent != null )
					{
						Type type = parent as Type;
						if ( type == null && parent != null )
							type = parent.GetType( );

						className = type.FullName;
					}

					validationResult.EmptyValue( configuration,
					                             MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemUserGroup,
					                             usergroup,
					                             attribute.Required,
					                             attribute.Validate,
					                             className );

					return !attribute.Required;
				}
			}

			if ( false == usergroup.Resolved )
			{
				validationResult.UserGroupMissing( configuration, usergroup, attribute.Required, attribute.Validate );

				return !attribute.Required;
			}

			validationResult.UserGroupFound( configuration, usergroup, attribute.Required, attribute.Validate );

			return true;
		}

		/// <summary>
		/// Handles [MFSkip]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, MFSkipAttribute attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			// NOTE: No identifier handling, this is a flag-only attribute
			return true;
		}

		/// <summary>
		/// Try to resolve a property def or return null
		/// </summary>
		protected static bool TryGetPropertyDef( MFilesAPI.Vault vault, int propertyDefId, out MFilesAPI.PropertyDef propDef )
		{
			// Any exception from the vault, not only not-found, is reported as false.
			propDef = null;
			try
			{
				propDef = vault.PropertyDefOperations.GetPropertyDef( propertyDefId );

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Handles [MFPropertyDef]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, MFPropertyDefAttribute attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			var pdIdentifier = GetIdentifier( vault, reference, attribute );
			bool result = false;

			var parentType = parent as Type;
			if ( parentType == null && parent != null )
				parentType = parent.GetType( );

			if ( pdIdentifier.Empty )
			{
				if ( attribute.AllowEmpty )
					return true;
				else
				{
					string className = TextResources.Unknown;
					if ( parent != null )
						className = parentType.FullName;

					validationResult.EmptyValue( configuration,
					                             MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemPropertyDef,
					                             pdIdentifier,
					                             attribute.Required,
					                             attribute.Validate,
					                             className );

					return !attribute.Required;
				}
			}

			if ( false == pdIdentifier.Resolved )
			{
				validationResult.PropertyDefMissing(
				 configuration, pdIdentifier, attribute.Required, attribute.Validate );

				return !attribute.Required;
			}

			MFilesAPI.PropertyDef propDef;
			// Passing pdIdentifier as an int relies on an implicit conversion to its ID.
			if ( TryGetPropertyDef( vault, pdIdentifier, out propDef ) )
			{
				validationResult.PropertyDefFound( configuration, pdIdentifier, attribute.Required, attribute.Validate );

				if ( attribute.Datatypes != null && attribute.Datatypes.Length != 0 )
				{
					bool found = false;
					foreach ( var type in attribute.Datatypes )
					{
						// The loop does not stop at the first match; any one of the listed
						// datatypes is enough.
						if ( propDef.DataType == type )
							found = true;
					}

					if ( false == found )
					{
						validationResult.PropertyDefWrongType(
						 configuration, pdIdentifier, attribute.Datatypes, attribute.Required, attribute.Validate );

						result = attribute.Required;
					}
				}

				// A value list requirement implies a lookup or multi-select lookup data type; both
				// mismatches can be reported for the same property def.
				if ( attribute.ValueList != null )
				{
					if ( propDef.DataType != MFilesAPI.MFDataType.MFDatatypeMultiSelectLookup
						 && propDef.DataType != MFilesAPI.MFDataType.MFDatatypeLookup )
					{
						validationResult.PropertyDefWrongType( configuration, pdIdentifier,
															   new MFilesAPI.MFDataType[] { MFilesAPI.MFDataType.MFDatatypeLookup, MFilesAPI.MFDataType.MFDatatypeMultiSelectLookup },
															   attribute.Required, attribute.Validate );

						result = attribute.Required;
					}

					var vlId = new MFIdentifier( ).Set( attribute.ValueList ).Resolve( vault, typeof( MFilesAPI.ObjType ) );
					if ( false == vlId.Resolved )
					{
						validationResult.ValueListMissing(
						 configuration, vlId, attribute.Required, attribute.Validate, null );

						result = attribute.Required;
					}
					else
					{
						// Was resolved, must be available as well
						vault.ValueListOperations.GetValueList( vlId );

						if ( propDef.ValueList != vlId.ID )
						{
							validationResult.PropertyDefWrongValueList(
							 configuration, pdIdentifier, vlId, attribute.Required, attribute.Validate );

							result = attribute.Required;
						}
					}
				}

				// If a valuelist or objType (remote) as parameter is looked from class (dynamically), check we find it
				if ( attribute.ObjectTypeMember != null && attribute.ObjectTypeMember.Length > 0
					&& attribute.ObjectType == null ) // a more concrete value is prefered over a member
				{
					var objinfo = reference.GetType( ).GetProperty( attribute.ObjectTypeMember );
					if ( null == objinfo )
					{
						throw new ApplicationException( String.Format( TextResources.ObjectTypeMemberMissingException,
																	   attribute.ObjectTypeMember, pdIdentifier ) );
					}

					attribute.ObjectType = objinfo.GetValue( reference, null ); // null = nonindexed property
				}

				// Only string object type values are checked here; other non-null values are left
				// unverified.
				if ( attribute.ObjectType != null && ( attribute.ObjectType is string )
					 && ( attribute.ObjectType as string ).Length > 0 )
				{
					var objType = new MFIdentifier( ).Set( attribute.ObjectType );
					objType.Resolve( vault, typeof( MFilesAPI.ObjType ) );
					if ( !objType.Resolved )
					{
						validationResult.ObjTypeMissing(
						 configuration, objType, attribute.Required, attribute.Validate );

						result = attribute.Required;
					}

					// The property def mismatch is still reported when the object type is
					// unresolved, comparing against its unresolved ID; property defs valid for all
					// object types always pass.
					if ( propDef.ObjectType != objType.ID && !propDef.AllObjectTypes )
					{
						validationResult.PropertyDefWrongObjType(
						 configuration, pdIdentifier, objType, attribute.Required, attribute.Validate );

						result = attribute.Required;
					}
				}
			}
			else
			{
				validationResult.PropertyDefMissing(
				 configuration, pdIdentifier, attribute.Required, attribute.Validate );
				result = attribute.Required;
			}


			return !result;
		}

		/// <summary>
		/// Handles [MFObjType]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, MFObjTypeAttribute attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			var identifier = GetIdentifier( vault, reference, attribute );

			Type parentType = parent as Type;
			if ( parentType == null && parent != null )
				parentType = parent.GetType( );

			if ( identifier.Empty )
			{
				if ( attribute.AllowEmpty )
					return true;
				else
				{
					string className = TextResources.Unknown;
					if ( parent != null )
						className = parentType.FullName;

					validationResult.EmptyValue( configuration,
					                             MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemObjectType,
					                             identifier,
					                             attribute.Required,
					                             attribute.Validate,
					                             className );

					return !attribute.Required;
				}
			}

			if ( identifier.Resolved )
			{
				// Must be a real object type, not a value list
				var objType = vault.ObjectTypeOperations.GetObjectType( identifier );
				// Value lists are also object types in the vault, so a resolved ID that is not a
				// real object type is reported as a missing object type.
				if ( false == objType.RealObjectType )
				{
					validationResult.ObjTypeMissing(
						configuration, identifier, attribute.Required, attribute.Validate );

					return !attribute.Required;
				}

				validationResult.ObjTypeFound( configuration, identifier, attribute.Required, attribute.Validate );

				return true;
			}

			validationResult.ObjTypeMissing( configuration, identifier, attribute.Required, attribute.Validate );

			return !attribute.Required;
		}

		/// <summary>
		/// Handles [MFObject]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, MFObjectAttribute attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			// Object references are recorded as given and never checked against the vault.
			var identifier = new MFIdentifier( reference );
			// No need to call "Resolved" here as the object isn't resolvable and in any case there's no way to find object-level
			// data from XML configuration.
			validationResult.MarkObjectRef( configuration, identifier );

			return true;
		}

		/// <summary>
		/// Handles [MFNamedACL]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, MFNamedACLAttribute attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			var acl = GetIdentifier( vault, reference, attribute );

			if ( acl.Empty )
			{
				if ( attribute.AllowEmpty )
					return true;
				else
				{
					string className = TextResources.Unknown;
					if ( parent != null )
					{
						Type type = parent as Type;
						if ( type == null && parent != null )
							type = parent.GetType( );

						className = type.FullName;
					}

					validationResult.EmptyValue( configuration,
					                             MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemNamedAcl,
					                             acl,
					                             attribute.Required,
					                             attribute.Validate,
					                             className );

					return !attribute.Required;
				}
			}

			if ( !acl.Resolved )
			{
				validationResult.NamedACLMissing(
				 configuration, acl, attribute.Required, attribute.Validate );

				return !attribute.Required;
			}

			validationResult.NamedACLFound( configuration, acl, attribute.Required, attribute.Validate );

			return true;
		}

		/// <summary>
		/// Handles [MFClassGroup]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, MFClassGroupAttribute attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			var classgroup = GetIdentifier( vault, reference, attribute );

			if ( classgroup.Empty )
			{
				if ( attribute.AllowEmpty )
					return true;
				else
				{
					string className = TextResources.Unknown;
					if ( parent != null )
					{
						Type type = parent as Type;
						if ( type == null && parent != null )
							type = parent.GetType( );

						className = type.FullName;
					}

					validationResult.EmptyValue( configuration,
					                             MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemClassGroup,
					                             classgroup,
					                             attribute.Required,
					                             attribute.Validate,
					                             className );

					return !attribute.Required;
				}
			}

			if ( !classgroup.Resolved )
			{
				validationResult.ClassGroupMissing(
				 configuration, classgroup, attribute.Required, attribute.Validate );

				return !attribute.Required;
			}

			validationResult.ClassGroupFound( configuration, classgroup, attribute.Required, attribute.Validate );

			return true;
		}

		/// <summary>
		/// Handles [MFClass]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, MFClassAttribute attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			MFIdentifier c = null;
			try
			{
				c = GetIdentifier( vault, reference, attribute );
			}
			catch ( ValidationInterruptedException )
			{
				return true;
			}

			bool result;

			if ( c.Empty )
			{
				if ( attribute.AllowEmpty )
					return true;
				else
				{
					string className = TextResources.Unknown;
					if ( parent != null )
					{
						Type type = parent as Type;
						if ( type == null && parent != null )
							type = parent.GetType( );

						className = type.FullName;
					}

					validationResult.EmptyValue( configuration,
					                             MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemClass,
					                             c,
					                             attribute.Required,
					                             attribute.Validate,
					                             className );

					return !attribute.Required;
				}
			}

			if ( false == c.Resolved )
			{
				validationResult.ClassMissing(
				 configuration, c, attribute.Required, attribute.Validate );

				return !attribute.Required;
			}

			validationResult.ClassFound( configuration, c, attribute.Required, attribute.Validate );


			// When an object type is given, it has to resolve, has to be a real object type, and
			// has to own the class; each failure ends validation before the associated properties
			// are checked.
			if ( attribute.ObjectType != null )
			{
				var objClass = vault.ClassOperations.GetObjectClass( c );
				var objType = new MFIdentifier( ).Set( attribute.ObjectType ).Resolve( vault, typeof( MFilesAPI.ObjType ) );
				if ( false == objType.Resolved )
				{
					validationResult.ObjTypeMissing( configuration, objType, attribute.Required, attribute.Validate );

					return !attribute.Required;
				}

				var objTypeInfo = vault.ObjectTypeOperations.GetObjectType( objType );
				if ( false == objTypeInfo.RealObjectType )
				{
					validationResult.ObjTypeMissing( configuration, objType, attribute.Required, attribute.Validate );

					return !attribute.Required;
				}

				if ( objClass.ObjectType != objType.ID )
				{
					validationResult.ClassWrongObjType( configuration, c, objType, attribute.Required, attribute.Validate );

					return !attribute.Required;
				}
			}

			// Check RequiredAssociatedProperties and AssociatedProperties
			result = false;
			// Required associated properties have to be mandatory on the class; plain associated
			// properties only have to be associated, with any requirement state.
			if ( null != attribute.RequiredAssociatedProperties )
			{
				foreach ( var requiredPropDef in attribute.RequiredAssociatedProperties )
				{
					var propDefAttr = new MFAssociatedPropertyAttribute( );
					propDefAttr.Required = attribute.Required;
					propDefAttr.ValueRequired = MFAssociatedPropertyAttribute.RequiredState.Yes;
					propDefAttr.Class = c;
					result = !IsValid( vault, configuration, propDefAttr, requiredPropDef, null, validationResult ) || result;
				}
			}

			if ( null != attribute.AssociatedProperties )
			{
				foreach ( var propDef in attribute.AssociatedProperties )
				{
					var propDefAttr = new MFAssociatedPropertyAttribute( );
					propDefAttr.Required = attribute.Required;
					propDefAttr.ValueRequired = MFAssociatedPropertyAttribute.RequiredState.Any;
					propDefAttr.Class = c;
					result = !IsValid( vault, configuration, propDefAttr, propDef, null, validationResult ) || result;
				}
			}

			return !result;
		}

		/// <summary>
		/// Handles [MFAssociatedProperty]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, MFAssociatedPropertyAttribute attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			MFIdentifier c = null;
			bool result = false;
			Type parentType = parent as Type;
			if ( parentType == null && parent != null )
				parentType = parent.GetType( );

			// The class is taken from the attribute, or else from the last MFClass attribute on
			// the parent type. Neither being available is a declaration error and throws below,
			// after the empty-value check.
			if ( attribute.Class != null && attribute.Class.ToString( ).Length > 0 )
			{
				c = GetReferenceAsIdentifier( attribute.Class, attribute ).Resolve( vault, typeof( MFilesAPI.ObjectClass ) );
			}
			else if ( parent != null )
			{
				foreach ( MFClassAttribute classdef in parentType.GetCustomAttributes( typeof( MFClassAttribute ), true ) )
				{
					try
					{
						c = GetIdentifier( vault, parent, classdef );
					}
					catch ( ValidationInterruptedException )
					{
						return true;
					}
				}
			}

			var propDef = GetIdentifier( vault, reference, attribute );

			if ( propDef.Empty )
			{
				if ( attribute.AllowEmpty )
					return true;
				else
				{
					string className = TextResources.Unknown;
					if ( parent != null )
						className = parentType.FullName;

					validationResult.EmptyValue( configuration,
					                             MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemPropertyDef,
					                             propDef,
					                             attribute.Required,
					                             attribute.Validate,
					                             className );

					return !attribute.Required;
				}
			}

			if ( c == null )
			{
				throw new ApplicationException( String.Format( TextResources.PropDefAssociationNeedClass, propDef, parentType.FullName ) );
			}

			if ( !c.Resolved )
			{
				validationResult.ClassMissing( configuration, c, attribute.Required, attribute.Validate );

				return !attribute.Required;
			}

			// The property def itself is validated first, with this reference as its parent, so
			// its findings are reported alongside the association result.
			result = !IsValid( vault, configuration, attribute as MFPropertyDefAttribute, propDef, reference, validationResult );

			var objClass = vault.ClassOperations.GetObjectClass( c );
			bool found = false;
			foreach ( MFilesAPI.AssociatedPropertyDef propDefStruct in objClass.AssociatedPropertyDefs )
			{
				if ( propDefStruct.PropertyDef == propDef.ID )
				{
					found = true;

					// A mismatch between the class's requirement and ValueRequired is reported,
					// but only a missing association changes the return value.
					if ( ( propDefStruct.Required && attribute.ValueRequired == MFAssociatedPropertyAttribute.RequiredState.No ) ||
						( !propDefStruct.Required && attribute.ValueRequired == MFAssociatedPropertyAttribute.RequiredState.Yes ) )
					{
						validationResult.PropertyAssociationFailure( configuration,
						                                             propDef,
						                                             c,
						                                             attribute.ValueRequired,
						                                             attribute.Required,
						                                             attribute.Validate );
					}
				}
			}

			if ( !found )
			{
				validationResult.PropertyAssociationNotFound( configuration,
				                                              propDef,
				                                              c,
				                                              attribute.ValueRequired,
				                                              attribute.Required,
				                                              attribute.Validate );
			}

			return !result && found;
		}

		/// <summary>
		/// Handles [MFStateTransition]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault,
										IConfiguration configuration,
										MFStateTransitionAttribute attribute,
										object reference,
										object parent,
										ValidationResultBase validationResult )
		{
			MFIdentifier workflow = null;

			Type parentType = parent as Type;
			if ( parentType == null && parent != null )
				parentType = parent.GetType( );

			// An explicit workflow wins over the parent type's MFWorkflow attributes. An
			// unresolved one is reported but kept, so the transition is still reported against it.
			if ( ( attribute.Workflow != null ) && ( attribute.Workflow.ToString( ).Length > 0 ) )
			{
				workflow =
					new MFIdentifier().Set( attribute.Workflow ).Resolve( vault, typeof( MFilesAPI.Workflow ) );

				if ( false == workflow.Resolved )
				{
					validationResult.WorkflowMissing( configuration, workflow, attribute.Required, attribute.Validate );
					// continue with incorrect identifier
				}
			}
			else if ( parent != null )
			{
				foreach ( MFWorkflowAttribute wfdef in parentType.GetCustomAttributes( typeof( MFWorkflowAttribute ), true ) )
				{
					workflow = GetIdentifier( vault, parent, wfdef );
				}
			}

			// Check if there's a relationship between state and workflow
			MFIdentifier fromState = null;
			if ( attribute.FromState != null && ( attribute.FromState.ToString( ).Length > 0 ) )
			{
				fromState = new MFIdentifier().Set( attribute.FromState ).Resolve( vault, typeof( MFilesAPI.State ) );
				if ( !fromState.Resolved )
				{
					validationResult.StateMissing( configuration, fromState, workflow, attribute.Required, attribute.Validate );

					// continue
				}
			}

			MFIdentifier toState = null;
			if ( ( attribute.ToState != null ) && ( attribute.ToState.ToString( ).Length > 0 ) )
			{
				toState = new MFIdentifier().Set( attribute.ToState ).Resolve( vault, typeof( MFilesAPI.State ) );

				if ( !toState.Resolved )
				{
					validationResult.StateMissing( configuration, toState, workflow, attribute.Required, attribute.Validate );

					// continue
				}
			}

			// If reference is empty, use default values
			MFIdentifier transition = GetIdentifier( vault, reference, attribute );

			if ( transition.Empty )
			{
				if ( attribute.AllowEmpty )
					return true;
				else
				{
					string paramName = TextResources.Unknown;
					if ( parent != null )
						paramName = parentType.FullName;

					validationResult.EmptyValue( configuration,
					                             MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemStateTransition,
					                             transition,
					                             workflow,
					                             attribute.Required,
					                             attribute.Validate,
					                             paramName );

					return !attribute.Required;
				}
			}

			if ( !transition.Resolved )
			{
				validationResult.StateTransitionMissing(
				 configuration, transition, workflow, attribute.Required, attribute.Validate );

				return !attribute.Required;
			}

			// With no workflow a transition is accepted as found. Naming from or to states is then
			// reported as a failure but does not change the return value.
			if ( workflow == null )
			{
				// No workflow check needed if the state transition is a "null" transition i.e. "From -1" => no specific workflow is used.
				if ( !MFIdentifier.IsNullOrEmpty( fromState ) || !MFIdentifier.IsNullOrEmpty( toState ) )
				{
					validationResult.ReportCustomFailure( configuration, MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemStateTransition,
					                                      transition, TextResources.TransitionNeedsWorkflow );
					// continue, still report missing item
				}

				validationResult.StateTransitionFound(
				 configuration, transition, workflow, fromState, toState, attribute.Required, attribute.Validate );

				return true;
			}

			if ( workflow.Resolved )
			{
				// Read workflow
				dynamic workflowAdmin = vault.WorkflowOperations.GetWorkflowAdmin( workflow );

				// Look through state relations
				foreach ( dynamic loopStateTrans in workflowAdmin.StateTransitions )
				{
					if ( loopStateTrans.ID == transition.ID )
					{
						// Does it match criteria?
						if ( ( !MFIdentifier.IsNullOrEmpty( fromState ) && ( loopStateTrans.FromState != fromState.ID ) ) ||
							( !MFIdentifier.IsNullOrEmpty( toState ) && ( loopStateTrans.ToState != toState.ID ) ) )
						{
							validationResult.StateTransitionNotCorrect( configuration, transition, workflow, fromState, toState, attribute.Required, attribute.Validate );
							return !attribute.Required;
						}

						validationResult.StateTransitionFound( configuration, transition, workflow, fromState, toState, attribute.Required, attribute.Validate );
						return true;
					}
				}

				// The transition is not part of the workflow
				validationResult.StateTransitionNotIn( configuration, transition, workflow, attribute.Required, attribute.Validate );
				return !attribute.Required;
			}

			// Match should not be found at this point because workflow wasn't resolved
			validationResult.StateTransitionNotIn( configuration, transition, workflow, attribute.Required, attribute.Validate );

			return !attribute.Required;
		}

		/// <summary>
		/// Handles [JsonConfEditor]-specific validation where reference is a real value from either file or reflection. Parent object is provided for completion but not used at the moment.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault, IConfiguration configuration, IJsonConfEditorAttr attribute, object reference, object parent, ValidationResultBase validationResult )
		{
			if ( attribute is JsonConfEditorAttribute )
			{
				var editorAttribute = attribute as JsonConfEditorAttribute;
				var attrName = ResourceMarker.ResolveText( editorAttribute.Label, editorAttribute.ResourceIdPrefix, configuration?.ResourceManager );
				// A label that does not resolve to real text, or still looks like a resource id,
				// is shown as unknown.
				if ( String.IsNullOrEmpty( attrName ) || ResourceMarker.IsResourceId( attrName ) || ResourceMarker.IsResourceSuffix( attrName ) )
				{
					attrName = TextResources.Unknown;
				}

				if ( editorAttribute.IsRequired )
				{
					// Null, empty string or 0-length list - always bad. (Unknown type left unchecked.)
					bool fail = false;
					if ( reference == null )
						fail = true;
					else if ( ( reference is string ) && ( ( (string) reference ).Length == 0 ) )
						fail = true;
					else if ( ( reference is System.Collections.ICollection ) && ( ( ( System.Collections.ICollection ) reference ).Count == 0 ) )
						fail = true;

					if ( fail )
					{
						string paramName = TextResources.Unknown;
						if ( parent != null )
						{
							Type type = parent as Type;
							if ( type == null && parent != null )
								type = parent.GetType( );

							paramName = type.FullName;
						}

						validationResult.MissingValue( configuration, attrName, true /* Required */, true /* Validate */, paramName );

						return false;
					}
				}

				if ( ( attribute is TextEditorAttribute ) && ( reference != null ) && ( reference is string ) )
				{
					string value = ( reference as string );
					var textEditorAttribute = ( attribute as TextEditorAttribute );

					// A MaxLength of zero or less means no limit.
					if ( ( textEditorAttribute.MaxLength > 0 ) && ( value.Length > textEditorAttribute.MaxLength ) )
					{
						validationResult.ReportCustomFailure( configuration, TextResources.Configuration, attrName, string.Format( TextResources.StringTooLong, textEditorAttribute.MaxLength ), true );

						return false;
					}
				}

				if ( attribute is JsonConfIntegerEditorAttribute )
				{
					// Only integral values are range-checked; other types, including strings
					// holding numbers, pass unchecked.
					if ( ( reference != null ) && ( reference is int || reference is long || reference is short || reference is uint || reference is ulong || reference is ushort ||
						 reference is int? || reference is long? || reference is short? || reference is uint? || reference is ulong? || reference is ushort? ) )
					{
						long value = 0;
						bool failedToConvert = false;
						if ( reference is short ) value = (short) reference;
						else if ( reference is int ) value = (int) reference;
						else if ( reference is long ) value = (long) reference;
						else if ( reference is ushort ) value = (ushort) reference;
						else if ( reference is uint ) value = (uint) reference;
						else if ( reference is ulong ) {
							ulong compareValue = (ulong) reference;
							// Can cast without issues
							if ( compareValue < long.MaxValue )
								value = (long) compareValue;
							else
								failedToConvert = true;
						}
						else if ( reference is short? ) value = ((short?) reference).GetValueOrDefault();
						else if ( reference is int? ) value = ((int?) reference).GetValueOrDefault();
						else if ( reference is long? ) value = ((long?) reference).GetValueOrDefault();
						else if ( reference is ushort? ) value = ((ushort?) reference).GetValueOrDefault();
						else if ( reference is uint? ) value = ((uint?) reference).GetValueOrDefault();
						else if ( reference is ulong? ) {
							ulong compareValue = ((ulong?) reference).GetValueOrDefault();
							// Can cast without issues
							if ( compareValue < long.MaxValue )
								value = (long) compareValue;
							else
								failedToConvert = true;
						}

						var intAttribute = ( attribute as JsonConfIntegerEditorAttribute );

						if (failedToConvert)
						{
							validationResult.ReportCustomFailure( configuration, TextResources.Configuration, attrName, string.Format( TextResources.ValueOutOfRange, long.MinValue, long.MaxValue ), true );

							return false;
						}
						else if ( value < intAttribute.Min )
						{
							validationResult.ReportCustomFailure( configuration, TextResources.Configuration, attrName, string.Format( TextResources.NumberTooSmall, intAttribute.Min ), true );

							return false;
						}
						else if ( value > intAttribute.Max )
						{
							validationResult.ReportCustomFailure( configuration, TextResources.Configuration, attrName, string.Format( TextResources.NumberTooBig, intAttribute.Max ), true );

							return false;
						}
					}
				}

				if ( attribute is JsonConfFloatEditorAttribute )
				{
					if ( ( reference != null ) && ( reference is double || reference is float || reference is decimal
						 || reference is double? || reference is float? || reference is decimal? ) )
					{
						double value = 0;
						if ( reference is double ) value = (double) reference;
						else if ( reference is float ) value = (float) reference;
						else if ( reference is decimal ) value = (double) (decimal) reference;
						else if ( reference is double? ) value = ((double?) reference).GetValueOrDefault( );
						else if ( reference is float? ) value = ((float?) reference).GetValueOrDefault( );
						else if ( reference is decimal? ) value = (double) ((decimal?) reference).GetValueOrDefault( );

						var floatAttribute = ( attribute as JsonConfFloatEditorAttribute );

						// Infinite bounds mean unlimited. A NaN value fails neither comparison, so
						// it passes.
						if ( ( floatAttribute.Min != Double.NegativeInfinity ) && ( value < floatAttribute.Min ) )
						{
							validationResult.ReportCustomFailure( configuration, TextResources.Configuration, attrName, string.Format( TextResources.NumberTooSmall, floatAttribute.Min ), true );

							return false;
						}
						else if ( ( floatAttribute.Max != Double.PositiveInfinity ) && ( value > floatAttribute.Max ) )
						{
							validationResult.ReportCustomFailure( configuration, TextResources.Configuration, attrName, string.Format( TextResources.NumberTooBig, floatAttribute.Max ), true );

							return false;
						}
					}
				}

				if ( attribute is MFSubstructureReferenceAttribute )
				{
					var subAttribute = ( attribute as MFSubstructureReferenceAttribute );
					// The filter path check depends only on the attribute, not on the value, and
					// is reported without failing the check.
					if ( String.IsNullOrEmpty( subAttribute.FilterReferencePath ) &&
						String.IsNullOrEmpty( subAttribute.ChildFilterReferencePath ) )
					{
						validationResult.ReportCustomFailure( configuration, TextResources.Configuration, attrName, TextResources.WorkflowFilterReferencePathMissing, true );
					}
				}
			}

			// Check some custom validations that are used by DynamicLists only.
			if ( attribute is SolviVio.Configuration.DynamicList.DynamicListSubscriberAttribute )
			{
				if ( String.IsNullOrEmpty( ( attribute as SolviVio.Configuration.DynamicList.DynamicListSubscriberAttribute ).ListName ) )
				{
					validationResult.ReportCustomFailure( configuration, TextResources.Configuration, "DynamicListSubscriberAttribute", TextResources.DynamicListNameMissing, true );
				}
			}

			if ( attribute is SolviVio.Configuration.DynamicList.DynamicListMemberAttribute )
			{
				if ( String.IsNullOrEmpty( ( attribute as SolviVio.Configuration.DynamicList.DynamicListMemberAttribute ).ListName ) )
				{
					validationResult.ReportCustomFailure( configuration, TextResources.Configuration, "DynamicListMemberAttribute", TextResources.DynamicListNameMissing, true );
				}
			}

			// Custom search conditions validation
			if ( attribute is JsonConfSearchConditionsJAEditorAttribute && ( attribute as JsonConfSearchConditionsJAEditorAttribute ).Validate )
			{
				var searchConditionsJASingle = reference as SearchConditionJA;
				if ( null != searchConditionsJASingle )
				{
					// Validate members (even empty ones are presented here.)
					var validationResults = searchConditionsJASingle.Validate( vault, "" );
					bool fail = false;
					foreach ( var result in validationResults )
					{
						if ( ( result.Type == ValidationFindingType.Error ) || ( result.Type == ValidationFindingType.Warning ) || ( result.Type == ValidationFindingType.Exception ) )
						{
							// It's not actually failure unless there's something to fail.
							fail = ( result.Type != ValidationFindingType.Warning ) || fail;

							// Add warnings to validation results
							validationResult.ReportCustomFailure( configuration, "Search Conditions", result.Reference, result.Description, true );
						}
					}

					if ( fail )
					{
						return false;
					}
				}
			}

			return true;
		}

		#endregion Validation Methods


		/// <summary>
		/// Resolves the resource managed or constant member label to use for the given member.
		/// </summary>
		/// <param name="member">Where to find the text information (from where we can obtain fallback text for.)</param>
		/// <param name="resourceManager">Resource manager to use for labels</param>
		/// <returns>String value in operational language.</returns>
		protected virtual string GetMemberLabel( MemberInfo member, ResourceManager resourceManager )
		{
			if ( member == null )
				throw new ArgumentNullException( nameof( member ) );

			var memberName = member.Name;
			// The first non-blank DataMember name is the fallback; a resolved editor label wins
			// over it.
			foreach ( DataMemberAttribute attribute in member.GetCustomAttributes( typeof( DataMemberAttribute ), true ) )
			{
				if ( !String.IsNullOrWhiteSpace( attribute.Name ) )
				{
					memberName = attribute.Name;
					break;
				}
			}

			foreach ( JsonConfEditorAttribute attribute in member.GetCustomAttributes( typeof( JsonConfEditorAttribute ), true ) )
			{
				if ( !String.IsNullOrWhiteSpace( attribute.Label ) )
				{
					var label = ResourceMarker.ResolveText( attribute.Label, attribute.ResourceIdPrefix, resourceManager );
					if ( !String.IsNullOrWhiteSpace( label ) && !ResourceMarker.IsResourceId( label ) && !ResourceMarker.IsResourceSuffix( label ) )
					{
						memberName = label;
						break;
					}
				}
			}

			return memberName;
		}

		/// <summary>
		/// Resolves the schema name to use for the given member.
		/// </summary>
		/// <param name="member">Where to find the text information (from where we can obtain fallback text for.)</param>
		/// <returns>The data member name if defined, else the member name.</returns>
		protected virtual string GetSchemaMemberName( MemberInfo member )
		{
			if ( member == null )
				throw new ArgumentNullException( nameof( member ) );

			var memberName = member.Name;
			foreach ( DataMemberAttribute attribute in member.GetCustomAttributes( typeof( DataMemberAttribute ), true ) )
			{
				if ( !String.IsNullOrWhiteSpace( attribute.Name ) )
				{
					memberName = attribute.Name;
					break;
				}
			}

			return memberName;
		}

		/// <summary>
		/// Equality comparer based on reference instead of equals.
		/// </summary>
		public class ReferenceEqualityComparer : EqualityComparer<object>
		{
			/// <summary>
			/// Identity comparison, so overridden Equals and operators on the stored objects are
			/// ignored.
			/// </summary>
			public override bool Equals( object lhs, object rhs )
			{
				return lhs == rhs;
			}

			public override int GetHashCode( object obj )
			{
				// The identity hash is used so that a GetHashCode override, or a value changing
				// while validation runs, cannot change the bucket.
				return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode( obj );
			}
		}
		
		/// <summary>
		/// A temporary object for configuration given to resource manager.
		/// </summary>
		protected class TemporaryConfiguration
			: IConfiguration
		{
			/// <summary>
			/// Stands in for a full configuration when only an ID and an optional resource manager
			/// are known; a null resource manager gives unlocalized labels and default messages.
			/// </summary>
			public TemporaryConfiguration( ResourceManager resourceManager )
			{
				ResourceManager = resourceManager;
			}

			/// <summary>
			/// Always returns true.
			/// </summary>
			/// <returns>Always true.</returns>
			public bool Valid( )
			{
				return true;
			}

			/// <summary>
			/// Required for implementing interface, resource managers are set directly from constructor.
			/// </summary>
			public ResourceManager ResourceManager
			{
				get;
				protected set;
			}

			public string ConfigurationId
			{
				get;
				set;
			}
		}
	}
}
