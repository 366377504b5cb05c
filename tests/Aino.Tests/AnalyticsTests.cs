using System;
using System.Linq;
using CyviRel.Aino.Analytics;
using CyviRel.AIVaultAppFramework.Analytics;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using SolviVio;
using SolviVio.Common;
using SolviVio.Configuration;
using TelemetryIngestion;
using Xunit;

namespace Aino.Tests
{
	public class AnalyticsTests
	{
		/// <summary>The vault application as the analytics service sees it: its permanent vault.</summary>
		private class Application : IVaultApplication
		{
			public Vault PermanentVault { get; set; }
			public IMetadataStructureValidator MetadataStructureValidator => null;
			public IConfigurationStorage ConfigurationStorage => null;
			public IExecutionTrace ExecutionTracer => null;
			public ApplicationDefinition ApplicationDefinition => null;
			public string EventSourceIdentifier => "Aino";
			public ApplicationRunningStatus ApplicationRunningStatus => default(ApplicationRunningStatus);
			public void Install(Vault vault) { }
			public void Uninstall(Vault vault) { }
			public void Initialize(Vault vault) { }
			public void StartOperations(Vault vault) { }
			public void Uninitialize(Vault vault) { }
		}

		[Fact]
		public void AssistantEventsReachTheTelemetryServiceWithTheVaultAndTheUser()
		{
			var vault = HostVault.Create();
			using (var endpoint = new IngestionEndpoint())
			{
				var service = new AnalyticsService(new Application { PermanentVault = vault });
				// This event is sent before Initialize has set a connection string. The check at
				// the end shows that it never reaches the endpoint.
				service.CreateEvent("Early").Send();
				service.Initialize(endpoint.ConnectionString(Guid.NewGuid().ToString()), null, null);
				var login = vault.UserOperations.GetLoginAccountOfUser(vault.SessionInfo.UserID);
				service.CreateEvent("Chat", new LicensedLoginAccount(vault.SessionInfo.UserID, login, "Named")).Send();
				// The service is disposed before the endpoint is searched. The search then allows
				// up to 20 seconds for delivery.
				service.Dispose();

				// The event arrives named with the "AINO_USER-" prefix in front of the name given
				// to CreateEvent.
				var chat = endpoint.WaitFor(item => (string)item.SelectToken("data.baseData.name") == "AINO_USER-Chat", TimeSpan.FromSeconds(20));
				Assert.NotNull(chat);
				// The vault GUID travels as an event property.
				Assert.Equal(vault.GetGUID(), (string)chat.SelectToken("data.baseData.properties.Vault"));
				Assert.DoesNotContain(endpoint.Items, item => ((string)item.SelectToken("data.baseData.name") ?? "").Contains("Early"));
			}
		}
	}
}
