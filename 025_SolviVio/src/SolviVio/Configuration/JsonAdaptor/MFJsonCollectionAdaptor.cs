using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SolviVio.Configuration.JsonAdaptor
{
	/// <summary>
	/// Defines base functionality that is shared by M-Files API collection adaptors.
	/// </summary>
	/// <typeparam name="T">The type of the wrapped object.</typeparam>
	/// <remarks>This class represents a collection of M-Files adaptor objects
	/// that translates to a single API object such as <see cref="MFilesAPI.SearchConditions"/>
	/// or <see cref="MFilesAPI.PropertyDefOrObjectTypes"/>.</remarks>
	[System.Serializable]
	public abstract class MFJsonCollectionAdaptor<T, IT, TI> : Collection<IT>, IMFJsonAdaptor<T>
		where IT: IMFJsonAdaptor<TI>
	{
		/// <summary>
		/// Loads the information from the specified API object and stores it in this app object.
		/// </summary>
		/// <param name="apiObject">The object whose values to load.</param>
		public abstract void LoadApiObject(T apiObject);

		/// <summary>
		/// Converts from the app object class to the corresponding object class in the M-Files API.
		/// </summary>
		/// <param name="vault">The vault connection, if needed.</param>
		/// <returns>An API adaptor object.</returns>
		public abstract T ToApiObject(MFilesAPI.Vault vault = null);

		/// <summary>
		/// Creates an instance.
		/// </summary>
		public MFJsonCollectionAdaptor()
			: base()
		{}

		/// <summary>
		/// Creates an instance that holds the information in an API object.
		/// </summary>
		/// <param name="apiCollection">API object whose information to store in this app object.</param>
		public MFJsonCollectionAdaptor(T apiCollection)
			: this()
		{
			// Handle loading of the API object
			LoadApiObject(apiCollection);
		}

		/// <summary>
		/// Validates the item
		/// </summary>
		public virtual IEnumerable<ValidationFinding> Validate(MFilesAPI.Vault vault, string path)
		{
			// Every finding path carries the item index, e.g. a base path "conditions" gives
			// "conditions[0]", "conditions[1]".
			for (int i=0; i < Count; i++)
			{
				foreach(var finding in Items[i].Validate(vault, $"{path}[{i}]"))
					yield return finding;
			}
		}

		/// <summary>
		/// Serializes this instance to a JSON string.
		/// </summary>
		/// <param name="format">Should the output be formatted?</param>
		/// <returns>A JSON string.</returns>
		public virtual string ToJson(bool format = false)
		{
			var formatting = Newtonsoft.Json.Formatting.None;
			if(format)
				formatting = Newtonsoft.Json.Formatting.Indented;
			// The whole collection is serialized as a JSON array of its items.
			return JsonConvert.SerializeObject(this, formatting);
		}
	}
}
