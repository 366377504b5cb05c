using System;
using CyviRel.Aino.Configuration;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Xunit;

namespace Aino.Tests
{
	public class ConfigurationTests
	{
		private readonly Vault vault = HostVault.Create();

		/// <summary>
		/// A null argument leaves that named value out altogether.
		/// </summary>
		private void AdvancedSettings(string configuration, string indices)
		{
			var values = new NamedValues();
			if (configuration != null)
				values["configuration"] = configuration;
			if (indices != null)
				values["indices"] = indices;
			vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFNamedValueTypeVaultApplication, "M-Files.Settings", values);
		}

		[Fact]
		public void TheServerSettingsWinOverTheApplicationSettingsAndTheRegionFillsWhatIsMissing()
		{
			AdvancedSettings(
				"{ \"MFServer\": { \"AIServices\": { \"AinoCustomChatUri\": \"http://127.0.0.1:5000/chat/\", \"AinoRegion\": 5 } } }",
				"{ \"Indices\": [ { \"ServiceType\": \"Other\", \"Enabled\": true, \"VaultIndexNameTemplate\": \"other\" }, { \"ServiceType\": \"AinoSearch\", \"Enabled\": true, \"VaultIndexNameTemplate\": \"aino-<vault_guid>\", \"ObjectIndexingFilters\": [ {} ] } ] }");

			var resolved = ConfigurationResolver.GetAinoAdvancedVaultSettings(vault, new AinoConfiguration { Endpoint = "http://127.0.0.1:6000", ApiKey = "app-key", AllowReadOnlyUsers = true });

			// The trailing slash of the configured URI is dropped.
			Assert.Equal("http://127.0.0.1:5000/chat", resolved.ChatUri);
			// No search URI is configured, so the search URI and the region name both come from
			// AinoRegion.
			Assert.Equal("https://search-uksouth.ai.cloud.example", resolved.SearchUri);
			Assert.Equal("UnitedKingdom", resolved.Region);
			// The application's API key is used because the server settings give none.
			Assert.Equal("app-key", resolved.ApiKey);
			// Only the enabled AinoSearch index is used. <vault_guid> becomes the vault GUID
			// without braces, as Guid.ToString writes it.
			Assert.Equal("aino-" + Guid.Parse(vault.GetGUID()), resolved.IndexName);
			// A non-empty ObjectIndexingFilters list turns filtering on, even when it holds an
			// empty filter.
			Assert.True(resolved.IsFilterEnabled);
			Assert.True(resolved.AllowReadOnlyUsers);
		}

		[Fact]
		public void WithoutServerSettingsTheApplicationSettingsAreUsed()
		{
			AdvancedSettings("{ \"MFServer\": { \"AIServices\": { \"AinoApiKey\": \"server-key\" } } }", null);

			var resolved = ConfigurationResolver.GetAinoAdvancedVaultSettings(vault, new AinoConfiguration { EndpointFromList = "http://127.0.0.1:6000/" });

			Assert.Equal("http://127.0.0.1:6000", resolved.ChatUri);
			Assert.Equal("server-key", resolved.ApiKey);
			// Without the "indices" value, there is neither a search URI nor an index name.
			Assert.Null(resolved.SearchUri);
			Assert.Null(resolved.IndexName);
		}
	}
}
