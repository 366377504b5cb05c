// Stands in for the cloud term-matcher service, over HTTP (/train, /match) and gRPC
// (matcher.MatcherService): it keeps the terms it was trained with and the value-list items they
// stand for, and finds them in text as whole words (the boundary characters around a term must be
// white space, punctuation or in the configured boundary lists), case-sensitively if configured,
// skipping terms shorter than the configured minimum.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BackendServers.Grpc;
using BackendServers.Http;
using CyviRel.ServerBackends.Common;
using CyviRel.ServerBackends.MatcherClient;
using CyviRel.ServerBackends.MatcherClient.Utils;
using MatcherGrpc = CyviRel.ServerBackends.Matcher.Grpc;

namespace BackendServers.Matcher
{
	public class MatcherServer : StandInHttpServer
	{
		private TrainingData training;

		public MatcherServer(string apiKey, string basePath = "") : base(apiKey, basePath)
		{
			Grpc = new StandInGrpcHost(apiKey);
			Grpc.Start(MatcherGrpc.Authentication.BindService(new AuthenticationService(Grpc)), MatcherGrpc.MatcherService.BindService(new MatcherService(this)));
		}

		public StandInGrpcHost Grpc { get; }

		/// <summary>
		/// The value-list GUIDs of the last training, by value list id.
		/// </summary>
		public IDictionary<int, string> ValueListGuids => training?.ValueListGUIDsByValueListIDs;

		public void Train(TrainingData data)
		{
			lock (this)
				training = data;
		}

		public List<Match> Match(string fileName, string text, bool analyzeFilename)
		{
			TrainingData data;
			lock (this)
				data = training;
			var matches = new List<Match>();
			if (data == null)
				return matches;
			foreach (var source in analyzeFilename ? new[] { text, fileName } : new[] { text })
				matches.AddRange(Find(data, source ?? string.Empty));
			return matches;
		}

		private static IEnumerable<Match> Find(TrainingData data, string text)
		{
			var config = data.Configuration ?? new CyviRel.ServerBackends.MatcherClient.Configuration();
			var comparison = config.EnableCaseSensitiveMatch ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			foreach (var term in data.TermIdsByTerms.Where(t => t.Key.Length >= config.MinPatternLength && t.Key.Length > 0))
			{
				for (int index = text.IndexOf(term.Key, comparison); index >= 0; index = text.IndexOf(term.Key, index + 1, comparison))
				{
					int end = index + term.Key.Length;
					if (!IsBoundary(text, index - 1, config.LeftBoundaryWhiteList, config.CharacterWhiteList) || !IsBoundary(text, end, config.RightBoundaryWhiteList, config.CharacterWhiteList))
						continue;
					yield return new Match
					{
						Index = index,
						Term = term.Key,
						QualityOfMatch = string.CompareOrdinal(text.Substring(index, term.Key.Length), term.Key) == 0 ? 1.0 : 0.9,
						Origins = term.Value.ToList()
					};
				}
			}
		}

		private static bool IsBoundary(string text, int position, IEnumerable<char> boundaries, IEnumerable<char> wordCharacters)
		{
			if (position < 0 || position >= text.Length)
				return true;
			char c = text[position];
			if (boundaries != null && boundaries.Contains(c))
				return true;
			return !char.IsLetterOrDigit(c) && (wordCharacters == null || !wordCharacters.Contains(c));
		}

		protected override Task<StandInReply> HandleAsync(StandInRequest request)
		{
			switch (request.Path)
			{
				case "/train":
					Train(JsonConvert.DeserializeObject<TrainingData>(request.Text, new TermListConverter()));
					return Task.FromResult(StandInReply.Json(true));
				case "/match":
				{
					var json = request.Json;
					return Task.FromResult(StandInReply.Json(Match((string)json["FileName"], (string)json["Text"], (bool?)json["AnalyzeFilename"] ?? false)));
				}
			}
			return Task.FromResult(StandInReply.Error(HttpStatusCode.NotFound, "Unknown operation " + request.Path));
		}

		public override void Dispose()
		{
			base.Dispose();
			Grpc.Dispose();
		}

		/// <summary>
		/// Reads the term lists of the training data as lists.
		/// </summary>
		private class TermListConverter : JsonConverter<IEnumerable<TermId>>
		{
			public override IEnumerable<TermId> ReadJson(JsonReader reader, System.Type objectType, IEnumerable<TermId> existingValue, bool hasExistingValue, JsonSerializer serializer)
				=> JArray.Load(reader).ToObject<List<TermId>>();

			public override void WriteJson(JsonWriter writer, IEnumerable<TermId> value, JsonSerializer serializer)
				=> throw new NotSupportedException();
		}

		private class AuthenticationService : MatcherGrpc.Authentication.AuthenticationBase
		{
			private readonly StandInGrpcHost host;

			public AuthenticationService(StandInGrpcHost host) => this.host = host;

			public override Task<LoginReply> Login(LoginRequest request, ServerCallContext context) => Task.FromResult(host.Login(request));
		}

		private class MatcherService : MatcherGrpc.MatcherService.MatcherServiceBase
		{
			private readonly MatcherServer server;

			public MatcherService(MatcherServer server) => this.server = server;

			public override Task<Empty> Train(MatcherGrpc.TrainRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				server.Train(request.ToTrainingData());
				return Task.FromResult(new Empty());
			}

			public override Task<MatcherGrpc.MatchReply> Match(MatcherGrpc.MatchRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				return Task.FromResult(server.Match(request.FileName, request.Text, request.AnalyzeFilename).ToMatchReply());
			}
		}
	}
}
