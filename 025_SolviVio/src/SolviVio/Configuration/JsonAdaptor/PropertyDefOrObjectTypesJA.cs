using Newtonsoft.Json;
using System;
using System.Linq;

namespace SolviVio.Configuration.JsonAdaptor
{
	/// <summary>
	/// JSON adaptor for M-Files API <see cref="MFilesAPI.PropertyDefOrObjectTypes"/> collection.
	/// </summary>
	[Serializable]
	public class PropertyDefOrObjectTypesJA : MFJsonCollectionAdaptor<MFilesAPI.PropertyDefOrObjectTypes, PropertyDefOrObjectTypeJA, MFilesAPI.PropertyDefOrObjectType>
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public PropertyDefOrObjectTypesJA() : base()
		{ }

		/// <summary>
		/// Creates an instance that holds the information in an API object.
		/// </summary>
		/// <param name="propertyDefOrObjectTypes">The property def or object types object whose information to store in this app object.</param>
		public PropertyDefOrObjectTypesJA(MFilesAPI.PropertyDefOrObjectTypes propertyDefOrObjectTypes)
			: base(propertyDefOrObjectTypes)
		{ }

		/// <summary>
		/// Loads the information from the specified API object and stores it in this app object.
		/// </summary>
		/// <param name="propertyDefOrObjectTypes">The object whose values to load.</param>
		public override void LoadApiObject(MFilesAPI.PropertyDefOrObjectTypes propertyDefOrObjectTypes)
		{
			// Existing items are dropped, so loading replaces the contents instead of appending to
			// them.
			if(null == propertyDefOrObjectTypes)
				throw new ArgumentNullException(nameof(propertyDefOrObjectTypes));

			this.Clear();
			foreach(MFilesAPI.PropertyDefOrObjectType item in propertyDefOrObjectTypes)
			{
				this.Add(new PropertyDefOrObjectTypeJA(item));
			}
		}

		/// <summary>
		/// Converts from the adaptor class to the corresponding object class in the M-Files API.
		/// </summary>
		/// <param name="vault">The vault connection, if needed.</param>
		/// <returns>An API adaptor object.</returns>
		public override MFilesAPI.PropertyDefOrObjectTypes ToApiObject(MFilesAPI.Vault vault = null)
		{
			var apiObject = new MFilesAPI.PropertyDefOrObjectTypes();
			foreach(var item in this)
			{
				// An index of -1 appends each item, which keeps the order of this collection.
				apiObject.Add(-1, item.ToApiObject(vault));
			}
			return apiObject;
		}
	}
}
