using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BackendServers.Llm;
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.ServerBackends.Common.Utils;
using CyviRel.ServerBackends.Llm.Client;
using CyviRel.ServerBackends.Llm.Client.Ask;
using CyviRel.ServerBackends.Llm.Client.Chat;
using CyviRel.ServerBackends.Llm.Client.Extract;
using CyviRel.ServerBackends.Llm.Client.Feedback;
using CyviRel.ServerBackends.Llm.Client.Rank;
using CyviRel.ServerBackends.Llm.Client.Summarize;
using CyviRel.ServerBackends.Llm.Client.Translate;
using Xunit;

namespace Backends.Tests
{
	public class LlmTests : IDisposable
	{
		private const string Key = "llm-key";
		private const string Text = "The contract was signed on Monday. The total amount is 500 euros. Payment is due in May.";
		private readonly LlmServer server = new LlmServer(Key);
		private readonly LlmClient client;

		public LlmTests()
		{
			client = Client(Key);
		}

		private LlmClient Client(string apiKey) => new LlmClient(new HttpClientConfiguration
		{
			Endpoint = server.Endpoint, VaultGuid = "{vault}", ClientId = "client", ClientSecret = "secret", ApiKey = apiKey, SerialNumber = "1234"
		});

		private static List<ObjectFile> Files(params string[] texts) => texts.Select((t, i) => new ObjectFile { Id = i + 1, Version = 1, PlainText = t }).ToList();

		[Fact]
		public async Task LogsInWithAFormAndAgainOnceWhenTheTokenHasExpired()
		{
			await client.AskAsync(new AskRequest { Question = "amount?", Files = Files(Text) });
			server.ExpireTokens();
			var answer = await client.AskAsync(new AskRequest { Question = "When is payment due?", Files = Files(Text) });
			Assert.Equal(ErrorCode.None, answer.ErrorCode);
			Assert.Equal(new[] { "form", "form" }, server.Logins.ToArray());
		}

		[Fact]
		public async Task RejectedCredentialsBecomeAnErrorAndAreNotSentAgain()
		{
			using (var wrong = Client("wrong"))
			{
				var first = await wrong.SummarizeAsync(new SummarizeRequest { Files = Files(Text) });
				var second = await wrong.SummarizeAsync(new SummarizeRequest { Files = Files(Text) });
				Assert.Equal(ErrorCode.Generic, first.ErrorCode);
				Assert.Equal(401, first.HttpStatusCode);
				Assert.Equal(401, second.HttpStatusCode);
				Assert.Single(server.Logins);
			}
		}

		[Fact]
		public async Task HealthAndNetworkChecks()
		{
			Assert.Equal(Tuple.Create(true, "OK"), await client.HealthCheckAsync());
			var network = await ((IRemoteClient)client).NetworkCheckAsync(CancellationToken.None);
			Assert.Equal("OK", network.DnsStatus);
			Assert.Equal("OK", network.RequestStatus);
			server.Dispose();
			Assert.False((await client.HealthCheckAsync()).Item1);
			Assert.NotEqual("OK", (await ((IRemoteClient)client).NetworkCheckAsync(CancellationToken.None)).RequestStatus);
		}

		[Fact]
		public async Task ChatCallsTheOfferedToolAndAnswersFromItsResult()
		{
			var request = new ChatRequest
			{
				Messages = new List<ChatMessage> { new ChatMessage { Role = ChatRole.User, Content = "find the contract" } },
				Tools = new List<ChatToolDefinition> { new ChatToolDefinition { Name = "search_vault", ParametersJson = "{}" } }
			};
			var first = await client.ChatAsync(request, CancellationToken.None);
			var call = first.Messages.Last().ToolCalls.Single();
			Assert.Equal("search_vault", call.Name);
			Assert.Contains("find the contract", call.ArgumentsJson);

			request.Messages = first.Messages.Concat(new[] { new ChatMessage { Role = ChatRole.Tool, ToolCallId = call.Id, Content = "Contract 42 was found." } }).ToList();
			var second = await client.ChatAsync(request, CancellationToken.None);
			Assert.Equal("From the search: Contract 42 was found.", second.Completion);
			Assert.Equal(ChatRole.Assistant, second.Messages.Last().Role);
		}

		[Fact]
		public async Task AskAnswersFromTheText()
		{
			var answer = await client.AskAsync(new AskRequest { Question = "What is the total amount?", Files = Files(Text) });
			Assert.Equal("The total amount is 500 euros.", answer.Completion);
			Assert.False(string.IsNullOrEmpty(answer.PromptHistoryId));
		}

		[Fact]
		public async Task SummarizeTakesTheLeadingSentences()
		{
			var summary = await client.SummarizeAsync(new SummarizeRequest { Files = Files(Text), SummaryLength = SummaryLength.Short });
			Assert.Equal("The contract was signed on Monday.", summary.Completion);
		}

		[Fact]
		public async Task TranslateNamesTheTargetLanguage()
		{
			var translation = await client.TranslateAsync(new TranslateRequest { Language = "fi", Files = Files(Text) });
			Assert.Equal("fi", translation.ParsedTargetLanguage);
			Assert.Equal(Text, translation.Completion);
		}

		[Fact]
		public async Task ExtractReadsPropertiesFromTextAndFiles()
		{
			var files = Files("Customer: ACME Ltd");
			files.Add(new ObjectFile { Id = 7, Version = 1, FileData = Encoding.UTF8.GetBytes("Due date: 2026-05-01\n") });
			var response = await client.ExtractAsync(new ExtractRequest
			{
				Files = files,
				Properties = new[] { new PropertyDescription { Id = 1020, Name = "Customer" }, new PropertyDescription { Id = 1021, Name = "Due date" } }
			});
			Assert.Equal(new[] { "ACME Ltd", "2026-05-01" }, response.Suggestions.Select(s => s.TextData).ToArray());
			Assert.Equal(1021, response.Suggestions.Last().Id);
		}

		[Fact]
		public async Task RankOrdersPropertiesByTheContext()
		{
			var response = await client.RankAsync(new RankRequest
			{
				Context = "invoice payment amount",
				Properties = new[] { new PropertyDefinition { Id = 1, Name = "Customer" }, new PropertyDefinition { Id = 2, Name = "Payment amount" } }
			});
			Assert.Equal(new[] { 2, 1 }, response.Properties.Select(p => p.Id).ToArray());
		}

		[Fact]
		public async Task FeedbackReachesTheService()
		{
			var answer = await client.AskAsync(new AskRequest { Question = "total amount", Files = Files(Text) });
			await client.ProvideFeedbackAsync(new FeedbackRequest { PromptHistoryId = answer.PromptHistoryId, Feedback = true, FeedbackText = "good" });
			Assert.Equal("good", (string)server.Feedback[answer.PromptHistoryId]["FeedbackText"]);
			await Assert.ThrowsAsync<ArgumentException>(() => client.ProvideFeedbackAsync(new FeedbackRequest()));
		}

		[Fact]
		public async Task UsageStatisticsCountTheInquiries()
		{
			await client.AskAsync(new AskRequest { Question = "total amount", Files = Files(Text), UserId = 1 });
			await client.SummarizeAsync(new SummarizeRequest { Files = Files(Text), UserId = 2 });
			var stats = await client.GetStatsAsync(null, CancellationToken.None);
			Assert.Equal(2, stats.CurrentInquiryCount);
			Assert.Equal(1000, stats.MaxInquiryCount);
			Assert.Equal(stats.BillingPeriodStartDate.AddMonths(1), stats.NextBillingPeriodStartDate);
			// A user's statistics count only that user's inquiries.
			Assert.Equal(1, (await client.GetStatsAsync("2", CancellationToken.None)).CurrentInquiryCount);
			Assert.Equal(0, (await client.GetStatsAsync("3", CancellationToken.None)).CurrentInquiryCount);
		}

		[Fact]
		public async Task InvalidInputGetsTypedErrorsWithoutCallingTheService()
		{
			Assert.Equal(ErrorCode.NoText, (await client.SummarizeAsync(new SummarizeRequest())).ErrorCode);
			Assert.Equal(ErrorCode.NoQuestion, (await client.AskAsync(new AskRequest { Files = Files(Text), Question = " " })).ErrorCode);
			Assert.Equal(ErrorCode.NoLanguage, (await client.TranslateAsync(new TranslateRequest { Files = Files(Text) })).ErrorCode);
			Assert.Equal(ErrorCode.NoProperties, (await client.ExtractAsync(new ExtractRequest { Files = Files(Text) })).ErrorCode);
			Assert.Equal(ErrorCode.NoContext, (await client.RankAsync(new RankRequest { Properties = new[] { new PropertyDefinition() } })).ErrorCode);
			Assert.Equal(ErrorCode.NoQuestion, (await client.ChatAsync(new ChatRequest(), CancellationToken.None)).ErrorCode);
			Assert.Equal(400, (await client.SummarizeAsync(new SummarizeRequest())).HttpStatusCode);
			Assert.Empty(server.Logins);
		}

		[Fact]
		public async Task AnAnswerTheServiceCannotFindIsReportedAsSuch()
		{
			var answer = await client.AskAsync(new AskRequest { Question = "weather tomorrow", Files = Files(Text) });
			Assert.Equal(ErrorCode.AnswerNotFound, answer.ErrorCode);
		}

		public void Dispose()
		{
			client.Dispose();
			server.Dispose();
		}
	}
}
