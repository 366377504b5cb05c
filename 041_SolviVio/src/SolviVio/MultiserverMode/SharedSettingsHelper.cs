using MFilesAPI;
using Newtonsoft.Json;

namespace SolviVio.MultiserverMode
{
	/// <summary>
	/// Stores JSON-serialized settings in shared named values, one namespace per queue,
	/// "&lt;queueId&gt;.SharedSettings".
	/// </summary>
	public static class SharedSettingsHelper
	{
		/// <summary>
		/// Gets a value from the shared setting named value storage.
		/// </summary>
		/// <typeparam name="T">The type of value to retrieve, for example a collection of CustomObjects to retrieve a log.</typeparam>
		/// <param name="vault">Vault.</param>
		/// <param name="queueId">Queue ID the setting belongs to.</param>
		/// <param name="property">Name of the setting.</param>
		/// <returns>Existing named value.</returns>
		public static T Get<T>(Vault vault, string queueId, string property)
		{
			return Get<T>(vault, queueId, property, default);
		}

        /// <summary>
        /// Gets a value from the shared setting named value storage.
        /// </summary>
        /// <typeparam name="T">The type of value to retrieve, for example a collection of CustomObjects to retrieve a log.</typeparam>
        /// <param name="vault">Vault.</param>
        /// <param name="queueId">Queue ID the setting belongs to.</param>
        /// <param name="property">Name of the setting.</param>
		/// <param name="defaultValue">Default value to return if the given setting is not available.</param>
        /// <returns>Existing named value.</returns>
        public static T Get<T>(Vault vault, string queueId, string property, T defaultValue)
		{
			var nv = vault.NamedValueStorageOperations
				.GetNamedValues(MFNamedValueType.MFSharedNamedValues,
					$"{queueId}.SharedSettings");

			// A missing key returns the default; a stored value is parsed as JSON, so a value
			// stored in another shape can throw.
			if (nv.Contains(property))
				return JsonConvert.DeserializeObject<T>((string)nv[property]);

            return defaultValue;
        }


		/// <summary>
		/// Sets a named value in shared settings, which is serialized as JSON from <typeparamref name="T"/>.
		/// </summary>
		/// <typeparam name="T">Type of value to store.</typeparam>
		/// <param name="vault">Vault.</param>
		/// <param name="queueId">Queue ID to write the setting to.</param>
		/// <param name="property">Name of the setting to set.</param>
		/// <param name="value">Value to set the setting to.</param>
		public static void Set<T>(Vault vault, string queueId, string property, T value)
		{
			// Only this one property is written into the queue's namespace.
			var nv = new NamedValuesClass { [property] = JsonConvert.SerializeObject(value) };
			vault.NamedValueStorageOperations
						.SetNamedValues(MFNamedValueType.MFSharedNamedValues,
						  $"{queueId}.SharedSettings",
						  nv);
		}
	}
}
