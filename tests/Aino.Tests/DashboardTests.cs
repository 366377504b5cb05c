using System;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using BackendServers.Http;
using BackendServers.Llm;
using CyviRel.Aino.Client;
using CyviRel.Aino.Configuration;
using CyviRel.Aino.Dashboard;
using CyviRel.Aino.Helpers;
using CyviRel.Aino.Model;
using CyviRel.Host.Extensibility;
using CyviRel.SemanticIndexing;
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Llm.Client;
using MFilesAPI;
using Xunit;

namespace Aino.Tests
{
	public class DashboardTests
	{
		private readonly Vault vault = HostVault.Create();

		[Fact]
		public void RequestsOfAllServersAreKeptInTheSharedSettingsAndCountedPerDay()
		{
			// Two instances on the same vault and namespace act as two servers that share the
			// stored events.
			using (var first = new AinoDashboardData(vault, "CyviRel.Aino"))
			using (var second = new AinoDashboardData(vault, "CyviRel.Aino"))
			{
				first.LogEvent(AinoRequestType.Chat, DateTime.UtcNow);
				first.LogEvent(AinoRequestType.Ask, DateTime.UtcNow.AddDays(-1));
				first.WriteEventsToNvs();
				second.LogEvent(AinoRequestType.Chat, DateTime.UtcNow);
				second.LogEvent(AinoRequestType.Summarize, DateTime.UtcNow.AddDays(-30));
				second.WriteEventsToNvs();

				// Four events were logged, and the one from 30 days ago is not among the three
				// kept.
				Assert.Equal(3, second.NvsEvents.Count);
				// Writing the events empties the list of events still to be written.
				Assert.Empty(second.EventsToWriteToNvs);
				string html = AinoDashboardGenerator.GetOverallProgressPanelContents(second).Generate(new XmlDocument()).OuterXml;
				// Today's count adds up the Chat events logged by both instances.
				Assert.Contains("<td>Today</td><td>2</td>", html);
				Assert.Contains("<td>Yesterday</td><td>1</td>", html);
			}
		}

		private static ServerConnectionStatus Monitor(string llmEndpoint, Vault vault)
		{
			var configuration = new HttpClientConfiguration { Endpoint = llmEndpoint, VaultGuid = "{vault}", ClientId = "client", ClientSecret = "secret", ApiKey = "k" };
			using (var client = new AinoLlmClient(new LlmClient(configuration), new AinoSearchClient(configuration), "vault", new AinoConfiguration()))
			using (var data = new AinoDashboardData(vault, "CyviRel.Aino"))
			using (var monitor = new ServiceMonitor(client, vault, data, new ResolvedAinoConfiguration { ApiKey = "k" }, false))
			using (var stop = new CancellationTokenSource())
			{
				monitor.Start(stop.Token);
				var watch = Stopwatch.StartNew();
				// The status stays Unknown until the monitor's first result. The wait is capped at
				// 20 seconds.
				while (data.ConnectionStatus == ServerConnectionStatus.Unknown && watch.Elapsed < TimeSpan.FromSeconds(20))
					Thread.Sleep(50);
				stop.Cancel();
				return data.ConnectionStatus;
			}
		}

		[Fact]
		public void TheServiceMonitorShowsWhetherTheServiceAnswers()
		{
			using (var llm = new LlmServer("k"))
				Assert.Equal(ServerConnectionStatus.Online, Monitor(llm.Endpoint, vault));
			// With this week's user count already sent, only the health check speaks.
			var other = HostVault.Create();
			// The user count check for this week is already recorded, so the monitor makes only
			// the health check. Nothing listens on the free port, so it answers Offline.
			VaultOperations.RecordUserCountCheck(other);
			Assert.Equal(ServerConnectionStatus.Offline, Monitor("http://127.0.0.1:" + StandInHttpServer.FreePort(), other));
		}
	}
}
