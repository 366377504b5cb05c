using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BackendServers.SemanticIndex;
using CyviRel.SemanticIndexing;
using CyviRel.SemanticIndexing.Models;
using CyviRel.ServerBackends.Client.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backends.Tests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets its own server with the same
	/// three documents; Dispose tears down the client before the server.
	/// </summary>
	public class SemanticIndexTests : IDisposable
	{
		private const string Key = "search-key";
		private readonly SemanticIndexServer server = new SemanticIndexServer(Key);
		private readonly AinoSearchClient client;

		public SemanticIndexTests()
		{
			// The client's ApiKey is the key the server was built with.
			client = new AinoSearchClient(new HttpClientConfiguration { Endpoint = server.Endpoint, VaultGuid = "{vault}", ClientId = "client", ClientSecret = "secret", ApiKey = Key });
			// The documents count as waiting until EmbedPending runs: the status test sees 3
			// waiting, then 0.
			server.AddDocument("vault", new JObject { ["Id"] = "0-1", ["Title"] = "Service contract", ["ObjectType"] = "0", ["ClassId"] = 10, ["Content"] = "The service contract with ACME runs until May. It is signed." });
			server.AddDocument("vault", new JObject { ["Id"] = "0-2", ["Title"] = "Invoice 42", ["ObjectType"] = "0", ["ClassId"] = 11, ["Content"] = "Invoice for the service. The amount is due in May." });
			server.AddDocument("vault", new JObject { ["Id"] = "0-3", ["Title"] = "Lunch menu", ["ObjectType"] = "0", ["ClassId"] = 12, ["Content"] = "Soup and bread." });
		}

		[Fact]
		public async Task SearchRanksTheEmbeddedDocumentsByTheQuery()
		{
			// Embeds the waiting documents before searching.
			server.EmbedPending();
			var response = await client.SearchAsync("vault", new SearchRequest { Query = "service contract", Mode = SearchRequest.SearchMode.FullText }, CancellationToken.None);
			// The lunch menu shares no word with the query and is left out. The contract, which
			// holds both words, ranks above the invoice.
			Assert.Equal(new[] { "0-1", "0-2" }, response.Responses.Select(r => r.Id).ToArray());
			Assert.Equal(2, response.HitCount);
			// The snippet is one sentence of the content, not the whole text.
			Assert.Equal("The service contract with ACME runs until May.", response.Responses[0].Snippet);
			Assert.Equal(10, response.Responses[0].ClassId);
		}

		[Fact]
		public async Task SearchAppliesTheFilterAndPaging()
		{
			server.EmbedPending();
			var filtered = await client.SearchAsync("vault", new SearchRequest { Query = "service May", Filter = "ClassId eq 11" }, CancellationToken.None);
			Assert.Equal("0-2", filtered.Responses.Single().Id);
			// With Size 1 and Skip 1 one hit comes back, yet HitCount still counts both matches:
			// paging does not shrink the total.
			var paged = await client.SearchAsync("vault", new SearchRequest { Query = "service May", Size = 1, Skip = 1 }, CancellationToken.None);
			Assert.Single(paged.Responses);
			Assert.Equal(2, paged.HitCount);
		}

		[Fact]
		public async Task SearchRejectsAnEmptyQueryBeforeSending()
		{
			// An empty query throws on the client before any login, so the server records none.
			await Assert.ThrowsAsync<ArgumentNullException>(() => client.SearchAsync("vault", new SearchRequest(), CancellationToken.None));
			Assert.Empty(server.Logins);
		}

		[Fact]
		public async Task AnUnsupportedFilterComesBackAsTheServiceError()
		{
			server.EmbedPending();
			// "gt" is not a supported operator. The service's error comes back in ErrorMessage
			// rather than as an exception.
			var response = await client.SearchAsync("vault", new SearchRequest { Query = "service", Filter = "ClassId gt 3" }, CancellationToken.None);
			Assert.StartsWith("Unsupported filter", response.ErrorMessage);
		}

		[Fact]
		public async Task SettingsListTheIndexFields()
		{
			server.EmbedPending();
			var settings = await client.GetSettingsAsync("vault", CancellationToken.None);
			Assert.Equal("vault", settings.IndexName);
			Assert.Contains("ClassId", settings.Fields);
		}

		[Fact]
		public async Task EmbeddingStatusCountsTheWaitingDocuments()
		{
			var waiting = await client.GetEmbeddingStatusAsync("vault", CancellationToken.None);
			Assert.Equal(3, waiting.WaitingTotal);
			Assert.NotNull(waiting.OldestTimestamp);
			server.EmbedPending();
			Assert.Equal(0, (await client.GetEmbeddingStatusAsync("vault", CancellationToken.None)).WaitingTotal);
		}

		[Fact]
		public async Task LogsInWithJsonAndRetriesOnceAfterExpiry()
		{
			// The first call logs in. After the tokens expire, the second call logs in once more.
			// That gives exactly two logins, both with a JSON body.
			await client.GetSettingsAsync("vault", CancellationToken.None);
			server.ExpireTokens();
			await client.GetSettingsAsync("vault", CancellationToken.None);
			Assert.Equal(new[] { "json", "json" }, server.Logins.ToArray());
		}

		public void Dispose()
		{
			client.Dispose();
			server.Dispose();
		}
	}
}
