using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.JsonAdaptor
{
	/// <summary>
	/// JSON adaptor for M-Files API <see cref="MFilesAPI.PropertyDefOrObjectType"/>.
	/// </summary>
	[Serializable]
	[DataContract]
	public class PropertyDefOrObjectTypeJA : MFJsonObjectAdaptor<PropertyDefOrObjectType>
	{
		/// <summary>
		/// Property definition.
		/// </summary>
		/// <remarks>Either <see cref="PropertyDef"/> or <see cref="ObjType"/> must be defined.</remarks>
		[DataMember(Name = "propertyDef", Order = 1, EmitDefaultValue = false)]
		[MFPropertyDef(AllowEmpty = true)]
		public MFIdentifier PropertyDef { get; set; }

		/// <summary>
		/// Object type.
		/// </summary>
		/// <remarks>Either <see cref="PropertyDef"/> or <see cref="ObjType"/> must be defined.</remarks>
		[DataMember(Name = "objType", Order = 1, EmitDefaultValue = false)]
		[MFObjType(AllowEmpty = true)]
		public MFIdentifier ObjType { get; set; }

		/// <summary>
		/// Is the <see cref="PropertyDef"/> was used rather than the <see cref="ObjType"/>.
		/// </summary>
		[JsonIgnore]
		public bool IsPropertyDef => this.PropertyDef != null;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public PropertyDefOrObjectTypeJA() : base()
		{}

		/// <summary>
		/// Creates an instance that holds the information in an API object.
		/// </summary>
		/// <param name="propertyDefOrObjectType">API object whose information to store in this app object.</param>
		public PropertyDefOrObjectTypeJA(PropertyDefOrObjectType propertyDefOrObjectType) : base(propertyDefOrObjectType)
		{}

		/// <summary>
		/// Loads the information from the specified API object and stores it in this app object.
		/// </summary>
		/// <param name="propertyDefOrObjectType">The object whose values to load.</param>
		public override void LoadApiObject(PropertyDefOrObjectType propertyDefOrObjectType)
		{
			// Only one of the two properties is set here; the other keeps its existing value.
			if(null == propertyDefOrObjectType)
				throw new ArgumentNullException(nameof(propertyDefOrObjectType));

			// The flag on the API object decides which single reference is filled, so a loaded
			// instance passes the "exactly one" check in Validate.
			if(propertyDefOrObjectType.PropertyDef)
				this.PropertyDef = propertyDefOrObjectType.ID;
			else
				this.ObjType = propertyDefOrObjectType.ID;

		}

		/// <summary>
		/// Converts from the app object class to the corresponding object class in the M-Files API.
		/// </summary>
		/// <param name="vault">The vault connection, if needed.</param>
		/// <returns>An API adaptor object.</returns>
		public override PropertyDefOrObjectType ToApiObject(Vault vault = null)
		{
            var apiObject = new PropertyDefOrObjectType();

			// When both references are set, PropertyDef wins and ObjType is ignored silently; only
			// Validate reports that case.
			if(null != this.PropertyDef)
			{
				apiObject.PropertyDef = true;
				// Without a vault, PropertyDef must already carry a numeric ID or ResolveID
				// throws.
				apiObject.ID = ResolveID(this.PropertyDef, typeof(PropertyDef), vault);
			}
			else if(null != this.ObjType)
			{
				apiObject.PropertyDef = false;
                apiObject.ID = ResolveID(this.ObjType, typeof(ObjType), vault);
            }
            else
				throw new InvalidOperationException(SolviVio.Configuration.Resources.TextResources.InvalidPropertyDefOrObjectType);

			// The returned object's ID is a numeric ID found through the vault or stored in the
			// identifier.
			return apiObject;
		}

		/// <summary>
		/// Validates the item
		/// </summary>
		public override IEnumerable<ValidationFinding> Validate(Vault vault, string path)
		{
			// Neither reference set is an error, and ToApiObject throws for the same state.
			if(this.ObjType == null && this.PropertyDef == null)
			{
				yield return new ValidationFinding(ValidationFindingType.Error, path, "",
					"", SolviVio.Configuration.Resources.TextResources.PropertyDefOrObjectTypeRequired);
			}

			// Both references set is also an error, even though ToApiObject would accept it by
			// using PropertyDef.
			if(this.ObjType != null && this.PropertyDef != null)
			{
				yield return new ValidationFinding(ValidationFindingType.Error, path, "",
					"", SolviVio.Configuration.Resources.TextResources.PropertyDefOrObjectTypeRestricted);
			}
		}
	}
}
