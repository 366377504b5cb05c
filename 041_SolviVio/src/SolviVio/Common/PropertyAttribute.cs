using System;

namespace SolviVio.Common
{
	/// <summary>
	/// The concrete PropertyAttribute type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class PropertyAttribute
		: ScriptAttributeBase
		, IPropertyAttribute
	{
		/// <summary> The different types of property attributes. </summary>
		public enum AttributeType
		{
			/// <summary> Property value validation attribute. </summary>
			PropertyValueValidation,
			/// <summary> Property automatic numbering attribute. </summary>
			PropertyAutomaticNumbering,
			/// <summary> Property custom value attribute. </summary>
			PropertyCustomValue
		}

		/// <summary>
		/// The type for the attribute.
		/// </summary>
		public AttributeType Type { get; set; }

		/// <summary>
		/// Identifier of the property definition to add an event handler for.
		/// </summary>
		public Configuration.MFIdentifier PropertyDefinition { get; protected set; }

		/// <summary>
		/// Checks if the property attribute matches the current environment.
		/// </summary>
		/// <param name="context">The environment being checked.</param>
		/// <returns>True if the environment passed has a matching property definition, object type and class.</returns>
		public bool MatchesEnvironment(IPropertyEnvironment context)
		{
			// Property definition must be a match.
			this.PropertyDefinition.Resolve(context.Vault, typeof(MFilesAPI.PropertyDef));
			// The property definition is always checked. Unlike object type and class, it has no
			// "any" value.
			if (context.PropertyDefinition.ID != this.PropertyDefinition.ID)
				return false;

			// Check that the object-type matches our expectation, if we expect one.
			this.objectTypeIdentifier.Resolve(context.Vault, typeof(MFilesAPI.ObjType));
			// An empty object type identifier matches every object type.
			if (this.objectTypeIdentifier.Empty == false)
			{
				// An object type restriction never matches an environment that has no object
				// version.
				if (context.ObjVer == null || context.ObjVer.Type != this.objectTypeIdentifier.ID)
					return false;
			}

			// Check that the class matches our expectation, if we expect one.
			this.classIdentifier.Resolve(context.Vault, typeof(MFilesAPI.ObjectClass));
			if (this.classIdentifier.Empty == false)
			{
				// The class comes from the ObjVerEx. It is -1 when there is no vault or object, so
				// a set class cannot match then.
				if (context.ObjVer == null || context.GetObjectClass() != this.classIdentifier.ID)
					return false;
			}

			// The attribute matches the environment.
			return true;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		protected PropertyAttribute(string propertyDefinitionAlias, AttributeType type)
		{
			this.ObjectType = null;
			this.Class = null;
			this.PropertyDefinition = new Configuration.MFIdentifier(propertyDefinitionAlias);
			this.Type = type;
		}
	}

	/// <summary>
	/// The property value validation attribute, which is used for tagging methods that contain property value validation logic.
	/// </summary>
	public class PropertyValueValidationAttribute
		: PropertyAttribute
		, IPropertyAttribute
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public PropertyValueValidationAttribute(string propertyDefinitionAlias)
			: base(propertyDefinitionAlias, AttributeType.PropertyValueValidation)
		{
		}
	}

	/// <summary>
	/// The property automatic numbering attribute, which is used for tagging methods that contain property automatic numbering logic.
	/// </summary>
	public class PropertyAutomaticNumberingAttribute
		: PropertyAttribute
		, IPropertyAttribute
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public PropertyAutomaticNumberingAttribute(string propertyDefinitionAlias)
			: base(propertyDefinitionAlias, AttributeType.PropertyAutomaticNumbering)
		{
		}
	}

	/// <summary>
	/// The property custom value attribute, which is used for tagging methods that contain property custom value logic.
	/// </summary>
	public class PropertyCustomValueAttribute
		: PropertyAttribute
		, IPropertyAttribute
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public PropertyCustomValueAttribute(string propertyDefinitionAlias)
			: base(propertyDefinitionAlias, AttributeType.PropertyCustomValue)
		{
		}
	}
}
