using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.Aino;
using CyviRel.ServerBackends.Llm.Client;
using CyviRel.ServerBackends.Llm.Client.Chat;
using SubscriptionClient.Interfaces;
using SubscriptionService.Contracts.Enums;
using SubscriptionService.Contracts.Models;
using Xunit;

namespace Aino.Tests
{
	public class QuotaTests
	{
		/// <summary>A quota service that answers with a set status, or fails, and keeps the usage reported to it.</summary>
		internal class QuotaService : IQuotaClient, ISubscriptionResolver
		{
			public QuotaStatus? Status { get; set; } = QuotaStatus.Allowed;
			public List<UsageReport> Reports { get; } = new List<UsageReport>();

			public Task<QuotaCheckResult> CheckQuotaAsync(QuotaCheckRequest request, CancellationToken cancellationToken = default(CancellationToken))
			{
				if (Status == null)
					throw new InvalidOperationException("quota service down");
				return Task.FromResult(new QuotaCheckResult { Status = Status.Value, QuotaUsed = 90, QuotaLimit = 100 });
			}

			public Task ReportUsageAsync(UsageReport report, CancellationToken cancellationToken = default(CancellationToken))
			{
				// The lock guards the list, because reports can be added by fire-and-forget work
				// on other threads.
				lock (Reports)
					Reports.Add(report);
				return Task.CompletedTask;
			}

			public Task<string> ResolveSubscriptionIdAsync(string serialNumber, string vaultGuid, CancellationToken cancellationToken = default(CancellationToken))
			{
				if (Status == null)
					throw new InvalidOperationException("subscription service down");
				// Only serial "S-1" resolves to a subscription, and any other serial gives null.
				return Task.FromResult(serialNumber == "S-1" ? "sub-1" : null);
			}
		}

		private readonly QuotaService service = new QuotaService();

		/// <summary>
		/// Exceeded still allows and only NotEntitled denies. A throwing service (null status) also
		/// allows, so the gate fails open.
		/// </summary>
		[Theory]
		[InlineData(QuotaStatus.Allowed, true)]
		[InlineData(QuotaStatus.Exceeded, true)]
		[InlineData(QuotaStatus.NotEntitled, false)]
		[InlineData(null, true)]
		public void TheGateDeniesOnlyWhatIsNotEntitledAndFailsOpen(QuotaStatus? status, bool allowed)
		{
			service.Status = status;
			Assert.Equal(allowed, new QuotaGate(true, service, "sub-1", Guid.NewGuid().ToString()).IsAllowed(QuotaGate.AinoFeatureId, CancellationToken.None));
		}

		[Fact]
		public void TheOldRateLimitingOrNoQuotaClientLetsEverythingThrough()
		{
			service.Status = QuotaStatus.NotEntitled;
			// When the first argument is false or there is no quota client, even NotEntitled is
			// let through.
			Assert.True(new QuotaGate(false, service, "sub-1", "{vault}").IsAllowed(QuotaGate.AinoFeatureId, CancellationToken.None));
			Assert.True(new QuotaGate(true, null, "sub-1", "{vault}").IsAllowed(QuotaGate.AinoFeatureId, CancellationToken.None));
		}

		[Fact]
		public void UsageIsReportedOnlyForAnsweredRequestsWithTheModelAllAgreeOn()
		{
			var vaultGuid = Guid.NewGuid();
			var gate = new QuotaGate(true, service, "sub-1", vaultGuid.ToString());
			// A response with an error code is never reported, even when it carries token counts.
			gate.ReportUsageFireAndForget("129", new ChatResponse { ErrorCode = ErrorCode.Generic, PromptTokens = 5 });
			gate.ReportUsageFireAndForget("129", new ChatResponse
			{
				ErrorCode = ErrorCode.None,
				PromptTokens = 12,
				CompletionTokens = 3,
				Prompts = new List<PromptMetrics> { new PromptMetrics { Model = "gpt-x" }, new PromptMetrics { Model = "GPT-X" } }
			});

			var report = Assert.Single(service.Reports);
			Assert.Equal(12, report.TokensIn);
			Assert.Equal(3, report.TokensOut);
			Assert.Equal(vaultGuid, report.VaultGuid);
			// Model names that differ only in case count as the same model, so one report is made
			// with "gpt-x".
			Assert.Equal("gpt-x", report.Model);
		}

		[Fact]
		public void TheSubscriptionIsResolvedFromTheSerialAndNotFoundWhenTheServiceFails()
		{
			Assert.Equal("sub-1", SubscriptionResolution.Resolve(service, "S-1", "{vault}", CancellationToken.None));
			service.Status = null;
			// A failing resolver gives null instead of passing the exception on.
			Assert.Null(SubscriptionResolution.Resolve(service, "S-1", "{vault}", CancellationToken.None));
		}
	}
}
