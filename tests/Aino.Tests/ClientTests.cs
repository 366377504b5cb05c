using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BackendServers.Llm;
using BackendServers.SemanticIndex;
using CyviRel.Aino;
using CyviRel.Aino.Client;
using CyviRel.Aino.Configuration;
using CyviRel.SemanticIndexing;
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.ServerBackends.Llm.Client;
using CyviRel.ServerBackends.Llm.Client.Ask;
using CyviRel.ServerBackends.Llm.Client.RateLimit;
using Newtonsoft.Json.Linq;
using SubscriptionService.Contracts.Models;
using Xunit;

namespace Aino.Tests
{
	public class ClientTests : IDisposable
	{
		private const string Key = "aino-key";
		private readonly LlmServer llm = new LlmServer(Key);
		private readonly SemanticIndexServer index = new SemanticIndexServer(Key);

		public void Dispose()
		{
			llm.Dispose();
			index.Dispose();
		}

		private AinoLlmClient Client(bool enableCache) => new AinoLlmClient(
			new LlmClient(new HttpClientConfiguration { Endpoint = llm.Endpoint, VaultGuid = "{vault}", ClientId = "client", ClientSecret = "secret", ApiKey = Key }),
			new AinoSearchClient(new HttpClientConfiguration { Endpoint = index.Endpoint, VaultGuid = "{vault}", ClientId = "client", ClientSecret = "secret", ApiKey = Key }),
			"settings-" + enableCache,
			new AinoConfiguration { EnableCache = enableCache });

		[Fact]
		public async Task AQuestionIsPassedOnToTheLanguageModelService()
		{
			using (var client = Client(false))
			{
				var answer = await client.AskAsync(new AskRequest { Question = "When is payment due?", ObjVer = new ObjVer { Type = 0, Id = 7, Version = 1 }, Files = new[] { new ObjectFile { Id = 1, Version = 1, PlainText = "The total is 500 euros. Payment is due in May." } }.ToList() }, CancellationToken.None);
				Assert.Equal(ErrorCode.None, answer.ErrorCode);
				Assert.Contains("May", answer.Completion);
			}
		}

		[Fact]
		public async Task IndexSettingsAreCachedOnlyWhenTheConfigurationSaysSo()
		{
			foreach (bool cached in new[] { true, false })
			{
				using (var client = Client(cached))
				{
					string name = "settings-" + cached;
					index.AddDocument(name, new JObject { ["Id"] = "1", ["Title"] = "A", ["metadata"] = "x" });
					index.EmbedPending();
					// The first call always fetches the settings, which contain only the fields
					// added so far.
					Assert.Contains("metadata", (await client.GetSettingsAsync(CancellationToken.None)).Fields);
					index.AddDocument(name, new JObject { ["Id"] = "2", ["Title"] = "B", ["object_id"] = "2" });
					index.EmbedPending();
					// With caching on, the second call gets the first settings back, so
					// "object_id" is missing. With caching off, the settings are fetched again.
					Assert.Equal(!cached, (await client.GetSettingsAsync(CancellationToken.None)).Fields.Contains("object_id"));
				}
			}
		}

		[Fact]
		public void UsageStatisticsComeFromTheQuotaServiceOrElseFromTheLanguageModelService()
		{
			using (var client = Client(false))
			{
				// With the new rate limiting off, the statistics come from the language model
				// service.
				var legacy = new RateLimitRouter(false, null, client, "sub-1", "{vault}").GetStats("1", CancellationToken.None);
				Assert.IsType<StatsResponse>(legacy);

				var quota = new QuotaTests.QuotaService();
				Assert.IsType<QuotaCheckResult>(new RateLimitRouter(true, quota, client, "sub-1", "{vault}").GetStats("1", CancellationToken.None));
				// When the quota service has no status, the router falls back to the language
				// model service's statistics.
				quota.Status = null;
				Assert.IsType<StatsResponse>(new RateLimitRouter(true, quota, client, "sub-1", "{vault}").GetStats("1", CancellationToken.None));
			}
		}
	}
}
