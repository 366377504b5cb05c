using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// Describes the complete definition of a single property.
	/// </summary>
	[NativeType("CMF_PropertyDef")]
	public class PropertyDef
	{
		/// <summary>
		/// A unique internal ID of this property.
		/// </summary>
		public int ID { get; set; }
		/// <summary>
		/// The display name of a property, for example "Date of Birth"
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Data type of this property, for example Integer
		/// </summary>
		public DataType Datatype { get; set; }

		/// <summary>
		/// Whether this property is based on value list.
		/// </summary>
		[NativeMember(FieldName = "bValueList")]
        public bool IsBasedOnValueList { get; set; }

		/// <summary>
		/// If <see cref="IsBasedOnValueList"/> is <b>true</b>, this holds the value list associated.
		/// </summary>
		public int ValueList { get; set; }

		/// <summary>
		/// Whether this property is available to all objects of types.
		/// </summary>
		[NativeMember(FieldName = "bAllObjectTypes")]
		public bool AllowForAllObjectTypes { get; set; }

		/// <summary>
		/// If <see cref="AllowForAllObjectTypes"/> is <b>false</b>, this lists the object
		/// type available for.
		/// </summary>
		[NativeMember(FieldName = "lObjectType")]
		public int AllowedObjectType { get; set; }

		/// <summary>
		/// Specifies whether special automatic determination type has been associated to this property, and if so,
		/// which one. The default is none.
		/// </summary>
		[NativeMember(FieldName = "eAutomaticValueType")]
		public AutomaticPropertyValueType AutomaticPropertyValueType { get; set; }

		/// <summary>
		/// Whether this property is predefined.
		/// </summary>
		[NativeMember(FieldName = "bPredefined")]
        public bool IsPredefinedPropertyDef { get; set; }

		/// <summary>
		/// Whether this is the owner property, if <see cref="AutomaticPropertyValueType"/> is not <see cref="AutomaticPropertyValueType.None"/>.
		/// </summary>
		[NativeMember(FieldName = "bThisIsOwnerPD")]
		public bool IsOwnerPropertyDef { get; set; }

		/// <summary>
		/// Whether this is the default property, which can change dynamically based on other properties.
		/// </summary>
		[NativeMember(FieldName = "bThisIsDefaultPD")]
		public bool IsDefaultPropertyDef { get; set; }

		/// <summary>
		/// Access control list for this property
		/// </summary>
		[NativeMember(Name = "ACL", IsPointer = true)]
		public AccessControlList Acl { get; set; } = new AccessControlList();

		/// <summary>
		/// The filter values here are used to evaluate whether the property should be displayed
		/// to a user or not when presenting an object to the user.
		/// </summary>
		[NativeMember]
		public SearchConditionCollection StaticFilter { get; set; } = new SearchConditionCollection();
	}
}
