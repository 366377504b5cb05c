using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using CyviRel.ServerBackends.Matcher.Grpc;
using CyviRel.ServerBackends.MatcherClient.Utils;
using static CyviRel.ServerBackends.Matcher.Grpc.MatcherService;

namespace CyviRel.ServerBackends.MatcherClient
{
	/// <summary>
	/// The calls of <see cref="IMatcherService"/> besides training with a ready gRPC request.
	/// </summary>
	public partial class MatcherGrpcClient
	{
		public async Task TrainAsync(TrainingData td, CancellationToken cancellationToken)
		{
			var configuration = new TrainRequest.Types.Configuration
			{
				EnableCaseSensitiveMatch = td.Configuration.EnableCaseSensitiveMatch,
				MinPatternLength = td.Configuration.MinPatternLength,
			};
			// The gRPC message holds strings, so each entry is sent as its string form. The two
			// boundary lists below are sent the same way.
			configuration.CharacterWhiteList.AddRange(td.Configuration.CharacterWhiteList.Select(c => c.ToString()));
			configuration.LeftBoundaryWhiteList.AddRange(td.Configuration.LeftBoundaryWhiteList.Select(c => c.ToString()));
			configuration.RightBoundaryWhiteList.AddRange(td.Configuration.RightBoundaryWhiteList.Select(c => c.ToString()));
			var request = new TrainRequest { Configuration = configuration };
			foreach (var pair in td.TermIdsByTerms)
			{
				var termIds = new TrainRequest.Types.TermIdList();
				// A term with no ids is still added, with an empty id list.
				termIds.TermIds.Add(pair.Value.Select(t => new Matcher.Grpc.TermId { ValueListId = t.ValueListId, ValueListItemId = t.ValueListItemId }));
				// The protobuf map throws on a key it already holds.
				request.TermIdsByTerms.Add(pair.Key, termIds);
			}
			request.ValueListGUIDsByValueListIDs.Add(td.ValueListGUIDsByValueListIDs);
			await this.TrainAsync(request, cancellationToken);
		}

		public async Task<List<Match>> MatchAsync(string fileName, string text, bool analyzeFilename, CancellationToken cancellationToken)
		{
			var reply = await this.MatchAsync(new MatchRequest { FileName = fileName, Text = text, AnalyzeFilename = analyzeFilename }, cancellationToken);
			return reply.ToMatches().ToList();
		}

		public async Task<MatchReply> MatchAsync(MatchRequest request, CancellationToken cancellationToken)
		{
			// Only the first call logs in here. An expired token is handled by the retry below,
			// which logs in again.
			if(this.metadata == null)
			{
				await this.LoginAsync(cancellationToken);
			}

			MatcherServiceClient client = new MatcherServiceClient(this.channel);
			// this.metadata is read inside the lambda, so a retry after a new login sends the new
			// headers.
			return await this.RetryOnUnauthorizedAsync(async () => await client.MatchAsync(request, new CallOptions{}.WithHeaders(this.metadata).WithCancellationToken(cancellationToken)), this.LoginAsync);
		}
	}
}
