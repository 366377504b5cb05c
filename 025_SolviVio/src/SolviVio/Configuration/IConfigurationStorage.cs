/*
 * Reads and writes configuration text in a vault under a namespace and key, and converts between
 * that text and typed objects. Each overload that takes a key defaults it to "configuration".
 */
using System;
using MFilesAPI;

namespace SolviVio.Configuration
{
	public interface IConfigurationStorage
	{
		/// <summary>
		/// Try-style read: the bool result reports the outcome and the text comes back through the
		/// out parameter.
		/// </summary>
		bool ReadConfigurationData(Vault vault, string configNamespace, string configKey, out string data);

		string ReadConfigurationData(Vault vault, string configNamespace, string configKey = "configuration");

		void SaveConfigurationData(Vault vault, string configNamespace, string data, string configKey = "configuration");

		T Load<T>(Vault vault, string configNamespace, string configKey = "configuration") where T : class, new();

		object Load(Vault vault, Type configType, string configNamespace, string configKey = "configuration");

		/// <summary>
		/// Populate and the two-argument Deserialize fill an existing object, while Load and the
		/// other Deserialize overloads return an object.
		/// </summary>
		void Populate<T>(Vault vault, T configuration, string configNamespace, string configKey = "configuration") where T : class;

		T Deserialize<T>(string configurationData) where T : class, new();

		object Deserialize(Type configType, string configurationData);

		void Deserialize<T>(string configurationData, T configuration) where T : class;

		void Save<T>(Vault vault, T configuration, string configNamespace, string configKey = "configuration") where T : class;

		string Serialize<T>(T configuration) where T : class;
	}
}
