using System;
using SolviVio.Configuration;

namespace SolviVio.Common
{
	/// <summary>
	/// Marks a field or property of a vault application whose value is loaded from the
	/// configuration storage (named value storage) at initialization.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
	public class MFConfigurationAttribute
		: Attribute
	{
		/// <summary>
		/// The configuration namespace in the named value storage.
		/// </summary>
		public string Namespace { get; set; }

		/// <summary>
		/// The key under the namespace.
		/// </summary>
		public string Key { get; set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="configNamespace">The configuration namespace.</param>
		/// <param name="configKey">The configuration key.</param>
		public MFConfigurationAttribute(string configNamespace, string configKey = "configuration")
		{
			this.Namespace = configNamespace;
			this.Key = configKey;
		}

		/// <summary>
		/// Loads the configuration of the member's type; keeps the current value when nothing is stored.
		/// </summary>
		/// <typeparam name="T">The member's type.</typeparam>
		/// <param name="vault">The vault to read from.</param>
		/// <param name="currentValue">The member's current value.</param>
		/// <param name="storage">The configuration storage.</param>
		/// <returns>The loaded configuration, or the current value.</returns>
		public T Load<T>(MFilesAPI.Vault vault, T currentValue, IConfigurationStorage storage)
		{
			string data;
			if (storage == null || !storage.ReadConfigurationData(vault, this.Namespace, this.Key, out data) || string.IsNullOrEmpty(data))
				return currentValue;
			return (T)storage.Deserialize(typeof(T), data);
		}
	}
}
