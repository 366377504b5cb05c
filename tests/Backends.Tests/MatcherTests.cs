using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BackendServers.Matcher;
using CyviRel.ServerBackends.MatcherClient;
using Xunit;
using MatcherGrpc = CyviRel.ServerBackends.Matcher.Grpc;

namespace Backends.Tests
{
	public class MatcherTests : IDisposable
	{
		private const string Key = "matcher-key";
		private readonly MatcherServer server = new MatcherServer(Key);

		/// <summary>
		/// MinPatternLength 3 keeps "AB" from ever matching. "Globex" belongs to two value lists,
		/// and '-' is on the character whitelist.
		/// </summary>
		private static TrainingData Training(bool caseSensitive = false) => new TrainingData
		{
			Configuration = new Configuration
			{
				CharacterWhiteList = new[] { '-' }, EnableCaseSensitiveMatch = caseSensitive, MinPatternLength = 3,
				LeftBoundaryWhiteList = new char[0], RightBoundaryWhiteList = new char[0]
			},
			TermIdsByTerms = new Dictionary<string, IEnumerable<TermId>>
			{
				["ACME"] = new[] { new TermId(5, 101) },
				["Globex"] = new[] { new TermId(6, 101), new TermId(2, 102) },
				["AB"] = new[] { new TermId(7, 101) },
			},
			ValueListGUIDsByValueListIDs = new Dictionary<int, string> { [101] = "{customers}", [102] = "{suppliers}" }
		};

		private MatcherClient HttpClient() => new MatcherClient(server.Endpoint, "{vault}", 30, "client", "secret", Key, new Dictionary<string, string>());

		private MatcherGrpcClient GrpcClient() => new MatcherGrpcClient("127.0.0.1", "{vault}", "client", "secret", Key, new Dictionary<string, string>(), server.Grpc.Port);

		[Fact]
		public async Task HttpTrainAndMatch()
		{
			using (var client = HttpClient())
			{
				await client.TrainAsync(Training(), CancellationToken.None);
				// Case-insensitive match: "acme" starts at index 11, since "Order from " is 11
				// characters long. The case-differing hit is expected to score 0.9.
				var matches = await client.MatchAsync("order.txt", "Order from acme and Globex.", false, CancellationToken.None);
				Assert.Equal(new[] { "ACME", "Globex" }, matches.Select(m => m.Term).ToArray());
				Assert.Equal(11, matches[0].Index);
				Assert.Equal(0.9, matches[0].QualityOfMatch);
				// Globex comes from both lists. The origin order is not relied on, so the ids are
				// sorted.
				Assert.Equal(new[] { 102, 101 }, matches[1].Origins.Select(o => o.ValueListId).OrderByDescending(i => i).ToArray());
				Assert.Equal("{suppliers}", server.ValueListGuids[102]);
			}
		}

		[Fact]
		public async Task GrpcTrainAndMatchWithTheFilename()
		{
			using (var client = GrpcClient())
			{
				await client.TrainAsync(Training(caseSensitive: true), CancellationToken.None);
				// Case-sensitive, so "acme" in the text misses. The test expects "ACME-2026" in
				// the filename not to match, while "ACME 2026" does.
				var matches = await client.MatchAsync("ACME-2026.txt", "acme order from Globex", true, CancellationToken.None);
				Assert.Equal(new[] { "Globex" }, matches.Select(m => m.Term).ToArray());
				var reply = await client.MatchAsync(new MatcherGrpc.MatchRequest { FileName = "ACME 2026.txt", Text = "", AnalyzeFilename = true }, CancellationToken.None);
				Assert.Equal(101, reply.Matches.Single().Origins.Single().ValueListId);
			}
		}

		[Fact]
		public async Task TermsAreMatchedAsWholeWordsOfTheMinimumLength()
		{
			using (var client = HttpClient())
			{
				await client.TrainAsync(Training(), CancellationToken.None);
				// "ACMEcorp" is not a whole word, and "AB" is shorter than the minimum length.
				Assert.Empty(await client.MatchAsync("", "ACMEcorp and AB", false, CancellationToken.None));
			}
		}

		[Fact]
		public async Task TheGrpcRequestFormIsSentOverHttp()
		{
			using (var client = HttpClient())
			{
				// Protobuf request types must also work through the HTTP client.
				var request = new MatcherGrpc.TrainRequest { Configuration = new MatcherGrpc.TrainRequest.Types.Configuration { MinPatternLength = 3 } };
				var terms = new MatcherGrpc.TrainRequest.Types.TermIdList();
				terms.TermIds.Add(new MatcherGrpc.TermId { ValueListId = 101, ValueListItemId = 5 });
				request.TermIdsByTerms.Add("Initech", terms);
				await client.TrainAsync(request, CancellationToken.None);
				var reply = await client.MatchAsync(new MatcherGrpc.MatchRequest { Text = "Initech invoice" }, CancellationToken.None);
				Assert.Equal(5, reply.Matches.Single().Origins.Single().ValueListItemId);
			}
		}

		public void Dispose()
		{
			server.Dispose();
		}
	}
}
