using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolviVio.Configuration.JsonAdaptor
{
	/// <summary>
	/// Defines base functionality that is shared by M-Files API object (not collection) adaptors.
	/// </summary>
	/// <typeparam name="T">The type of the wrapped object.</typeparam>
	/// <remarks>This class represents an M-Files object that translates to a single API object
	/// such as <see cref="MFilesAPI.TypedValue"/> or <see cref="MFilesAPI.SearchCondition"/>.</remarks>
	[System.Serializable]
	public abstract class MFJsonObjectAdaptor<T> : IMFJsonAdaptor<T>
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
		/// A derived class whose parameterless constructor chains to the API-object constructor has
		/// its LoadApiObject run before that derived constructor body.
		/// </summary>
		public MFJsonObjectAdaptor()
			: base()
		{}

		/// <summary>
		/// Creates an instance that holds the information in an API object.
		/// </summary>
		/// <param name="apiObject">API object whose information to store in this app object.</param>
		public MFJsonObjectAdaptor(T apiObject)
			: this()
		{
			// This is a virtual call made from the constructor, so an override runs before the
			// derived class's field initializers and constructor body are complete.
			LoadApiObject(apiObject);
		}

		/// <summary>
		/// Validates the item
		/// </summary>
		public virtual IEnumerable<ValidationFinding> Validate(MFilesAPI.Vault vault, string path)
		{
			// The default reports no findings; derived types override this to add their own
			// checks.
			yield break;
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
			// Attribute and converter settings on the derived type decide the JSON shape.
			return JsonConvert.SerializeObject(this, formatting);
		}
        
        /// <summary>
        /// Converts an MF identifier to an unsafe ID (to be used with caution)
        /// </summary>
        protected int ResolveID(MFIdentifier mfId, Type type, MFilesAPI.Vault vault)
        {
            // Both arguments are checked before Resolve is tried, so a null identifier fails here
            // even when a vault is given.
            if(null == mfId)
                throw new ArgumentNullException(nameof(mfId));
            if(null == type)
                throw new ArgumentNullException(nameof(type));

            // Resolve if possible.
            if(!mfId.IsResolved && (null != vault))
                mfId.Resolve(vault, type, true);

            // If we have an ID, use it.
            if(mfId.UnsafeID.HasValue)
                return mfId.UnsafeID.Value;

            // This is reached when no vault was given and the identifier has no numeric ID, or
            // when resolving it against the vault gave none.
            throw new ApplicationException(string.Format(SolviVio.Configuration.Resources.TextResources.ReferenceNotResolved, mfId));
        }
	}
}
