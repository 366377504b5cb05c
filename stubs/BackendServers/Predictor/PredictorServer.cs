// Stands in for the cloud metadata-predictor service, over HTTP (/configure, /train, /predict,
// /status, /delete) and gRPC (metadatapredictor.MetadataPredictorService): it keeps the objects
// handed to it for indexing, learns per configured property a text model from the files of the
// objects that have a value for it (the value being the label), and suggests values for new
// objects with the models it has trained. Its status lists the models, each configured candidate
// pattern checked against the texts it holds, the properties with objects not yet trained on, and
// whether the model of the class property is trained.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BackendServers.Classifier;
using BackendServers.Grpc;
using BackendServers.Http;
using CyviRel.ServerBackends.Common;
using CyviRel.ServerBackends.Common.Grpc;
using CyviRel.ServerBackends.MetadataPredictor.Client;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Response;
using CyviRel.ServerBackends.MetadataPredictor.Client.Utils;
using PredictorGrpc = CyviRel.ServerBackends.MetadataPredictor.Grpc;
using DataType = CyviRel.ServerBackends.Common.Model.PropertyDataType;

namespace BackendServers.Predictor
{
	public class PredictorServer : StandInHttpServer
	{
		/// <summary>
		/// An object handed in for indexing: the text of its files and its property values as labels.
		/// </summary>
		private class Sample
		{
			public string Text;
			public Dictionary<int, string> Labels;
		}

		private readonly List<Sample> samples = new List<Sample>();
		private readonly Dictionary<int, DataType> properties = new Dictionary<int, DataType>();
		private readonly Dictionary<int, Tuple<TextModel, ModelStatus>> models = new Dictionary<int, Tuple<TextModel, ModelStatus>>();
		private readonly Dictionary<int, List<string>> patterns = new Dictionary<int, List<string>>();
		private readonly HashSet<int> queued = new HashSet<int>();
		private int classPropertyId = 100;

		public PredictorServer(string apiKey) : base(apiKey, "/metadatapredictor")
		{
			Grpc = new StandInGrpcHost(apiKey);
			Grpc.Start(PredictorGrpc.Authentication.BindService(new AuthenticationService(Grpc)), PredictorGrpc.MetadataPredictorService.BindService(new PredictorService(this)));
		}

		public StandInGrpcHost Grpc { get; }

		/// <summary>
		/// Takes an object for training: the text of its files and the labels of its property values
		/// (a lookup by its item id, any other value as text).
		/// </summary>
		public void Index(string text, IDictionary<int, string> labels)
		{
			lock (this)
			{
				samples.Add(new Sample { Text = text, Labels = new Dictionary<int, string>(labels) });
				queued.UnionWith(labels.Keys.Where(properties.ContainsKey));
			}
		}

		/// <summary>
		/// Takes the properties to learn (id, data type, candidate patterns) and the class property.
		/// </summary>
		public void Configure(IEnumerable<Tuple<int, DataType, IEnumerable<string>>> configured, int? classProperty)
		{
			lock (this)
			{
				properties.Clear();
				patterns.Clear();
				foreach (var property in configured)
				{
					properties[property.Item1] = property.Item2;
					patterns[property.Item1] = (property.Item3 ?? Enumerable.Empty<string>()).ToList();
				}
				classPropertyId = classProperty ?? 100;
				queued.Clear();
				queued.UnionWith(properties.Keys.Where(p => samples.Any(s => s.Labels.ContainsKey(p))));
			}
		}

		/// <summary>
		/// Trains the model of the property, or of every configured property when none is named.
		/// </summary>
		public void Train(int? propertyId, string languageId)
		{
			lock (this)
			{
				foreach (var property in properties.Keys.Where(p => propertyId == null || p == propertyId).ToList())
				{
					queued.Remove(property);
					var watch = Stopwatch.StartNew();
					var labelled = samples.Where(s => s.Labels.ContainsKey(property)).Select(s => Tuple.Create(s.Labels[property], s.Text)).ToList();
					var status = new ModelStatus
					{
						PropertyId = property,
						LanguageId = languageId ?? ModelIdentifier.UniversalLanguageId,
						LastModified = DateTime.UtcNow,
						LastTrained = DateTime.UtcNow,
						DocumentCount = labelled.Count
					};
					if (labelled.Select(l => l.Item1).Distinct().Count() < 2)
					{
						status.Status = StatusType.NotEnoughSamples;
						models[property] = Tuple.Create<TextModel, ModelStatus>(null, status);
						continue;
					}
					var model = new TextModel(labelled);
					var confusion = model.Measure(labelled);
					status.Status = StatusType.Success;
					status.Accuracy = labelled.Count == 0 ? 0 : confusion.Values.Sum(c => c[0]) / (double)labelled.Count;
					status.F1Score = confusion.Values.Average(c => TextModel.FMeasure(c));
					status.PositiveInstanceCount = confusion.Values.Sum(c => c[0]);
					status.NegativeInstanceCount = labelled.Count - status.PositiveInstanceCount;
					status.TrainingTimeMillis = watch.ElapsedMilliseconds;
					models[property] = Tuple.Create(model, status);
				}
			}
		}

		/// <summary>
		/// The most likely value of each asked property that has a trained model, with its confidence.
		/// </summary>
		public List<Tuple<int, DataType, string, double>> Predict(string text, IEnumerable<int> propertyDefIds)
		{
			var suggestions = new List<Tuple<int, DataType, string, double>>();
			lock (this)
			{
				foreach (var id in propertyDefIds ?? properties.Keys)
				{
					if (!models.TryGetValue(id, out var entry) || entry.Item1 == null)
						continue;
					var best = entry.Item1.Classify(text).First();
					suggestions.Add(Tuple.Create(id, properties[id], best.Item1, best.Item2));
				}
			}
			return suggestions;
		}

		public StatusResponse GetStatus(int? propertyId, bool all)
		{
			lock (this)
				return new StatusResponse
				{
					ModelStatuses = models.Values.Select(m => m.Item2).Where(s => all || propertyId == null || s.PropertyId == propertyId).ToList(),
					PatternStatuses = patterns.Where(p => all || propertyId == null || p.Key == propertyId).SelectMany(p => p.Value).Select(Validate).ToList(),
					PropertiesQueuedForIndexing = queued.OrderBy(p => p).ToList(),
					ClassifierModelRetrievalStatus = !properties.ContainsKey(classPropertyId) ? ModelRetrievalStatus.CannotBeResolved
						: models.TryGetValue(classPropertyId, out var model) && model.Item1 != null ? ModelRetrievalStatus.Success : ModelRetrievalStatus.NoModelAvailable
				};
		}

		/// <summary>
		/// Checks a candidate pattern against the texts held: how often and how much of them it matches.
		/// </summary>
		private PatternValidation Validate(string pattern)
		{
			var result = new PatternValidation { Pattern = pattern, LanguageId = ModelIdentifier.UniversalLanguageId, ClassPropertyId = classPropertyId, LastValidated = DateTime.UtcNow, FilesValidated = samples.Count };
			Regex regex;
			try
			{
				regex = new Regex(pattern);
			}
			catch (ArgumentException)
			{
				result.ValidationStatus = ValidationStatusType.InvalidSyntax;
				return result;
			}
			var lengths = samples.SelectMany(s => regex.Matches(s.Text).Cast<Match>().Select(m => m.Length)).OrderBy(l => l).ToList();
			result.FilesContainingMatches = samples.Count(s => regex.IsMatch(s.Text));
			result.Matches = lengths.Count;
			if (lengths.Count > 0)
			{
				result.MinMatchLength = lengths.First();
				result.MaxMatchLength = lengths.Last();
				result.MeanMatchLength = lengths.Average();
				result.MedianMatchLength = (lengths[(lengths.Count - 1) / 2] + lengths[lengths.Count / 2]) / 2.0;
				result.ContentCoverageRate = lengths.Sum() / (double)Math.Max(1, samples.Sum(s => s.Text.Length));
			}
			result.ValidationStatus = samples.Count == 0 ? ValidationStatusType.NotEnoughDataForValidation
				: lengths.Count == 0 ? ValidationStatusType.TooSpecific
				: result.ContentCoverageRate > 0.5 ? ValidationStatusType.TooGeneric
				: ValidationStatusType.Valid;
			return result;
		}

		public void Delete(int? propertyId)
		{
			lock (this)
				foreach (var id in models.Keys.Where(k => propertyId == null || k == propertyId).ToList())
					models.Remove(id);
		}

		private static object Value(DataType dataType, string label) =>
			dataType == DataType.Lookup || dataType == DataType.MultiSelectLookup
				? (object)long.Parse(label)
				: label;

		protected override Task<StandInReply> HandleAsync(StandInRequest request)
		{
			switch (request.Path)
			{
				case "/configure":
					Configure(request.Json["Properties"].Select(p => Tuple.Create((int)p["Id"], (DataType)(int)p["DataType"], p["CandidatePatterns"]?.ToObject<IEnumerable<string>>())), (int?)request.Json["ClassPropertyId"]);
					return Task.FromResult(StandInReply.Json(true));
				case "/train":
				{
					var json = request.Json;
					Train((int?)json["PropertyId"], (string)json["LanguageId"]);
					return Task.FromResult(StandInReply.Json(true));
				}
				case "/predict":
				{
					var json = request.Json;
					string text = string.Join("\n", (json["VaultObject"]?["Files"] ?? new JArray()).Select(f => (string)f["PlainText"]));
					var suggestions = Predict(text, json["PropertyDefIds"]?.ToObject<List<int>>());
					return Task.FromResult(StandInReply.Json(new
					{
						Suggestions = suggestions.Select(s => new PropertyValueSuggestion { PropertyDef = s.Item1, PropertyDataType = s.Item2, Value = Value(s.Item2, s.Item3), Confidence = s.Item4 }),
						Metrics = new[] { new PredictionMetrics { PropertyMetrics = suggestions.Select(s => new PropertyPredictionMetrics { PropertyId = s.Item1, CandidateCount = 1 }).ToList() } }
					}));
				}
				case "/status":
				{
					return Task.FromResult(StandInReply.Json(GetStatus((int?)request.Json["PropertyId"], string.Equals(request.Query["all"], "true", StringComparison.OrdinalIgnoreCase))));
				}
				case "/delete":
					Delete((int?)request.Json["PropertyId"]);
					return Task.FromResult(StandInReply.Json(true));
			}
			return Task.FromResult(StandInReply.Error(HttpStatusCode.NotFound, "Unknown operation " + request.Path));
		}

		public override void Dispose()
		{
			base.Dispose();
			Grpc.Dispose();
		}

		private class AuthenticationService : PredictorGrpc.Authentication.AuthenticationBase
		{
			private readonly StandInGrpcHost host;

			public AuthenticationService(StandInGrpcHost host) => this.host = host;

			public override Task<LoginReply> Login(LoginRequest request, ServerCallContext context) => Task.FromResult(host.Login(request));
		}

		private class PredictorService : PredictorGrpc.MetadataPredictorService.MetadataPredictorServiceBase
		{
			private readonly PredictorServer server;

			public PredictorService(PredictorServer server) => this.server = server;

			public override Task<Empty> Configure(PredictorGrpc.ConfigureRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				server.Configure(request.Configuration.Properties.Select(p => Tuple.Create(p.Id, p.DataType.Convert(), (IEnumerable<string>)p.CandidatePatterns)), request.Configuration.ClassPropertyId);
				return Task.FromResult(new Empty());
			}

			public override Task<Empty> Train(PredictorGrpc.TrainRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				var modelId = request.ModelId.ToModelIdentifier();
				server.Train(modelId.PropertyId, modelId.LanguageId);
				return Task.FromResult(new Empty());
			}

			public override Task<PredictorGrpc.PredictReply> Predict(PredictorGrpc.PredictRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				string text = string.Join("\n", request.VaultObj.Files.Select(f => f.PlainText));
				var suggestions = server.Predict(text, request.PropertyDefIds.Count > 0 ? request.PropertyDefIds : null);
				var reply = new PredictorGrpc.PredictReply();
				foreach (var s in suggestions)
				{
					reply.Suggestions.Add(new PredictorGrpc.PredictReply.Types.PropertyValueSuggestion
					{
						Confidence = s.Item4,
						PropertyValue = new CyviRel.Grpc.PropertyValue
						{
							PropertyDef = s.Item1,
							Value = new CyviRel.Grpc.TypedValue { Type = GrpcUtil.MapPropertyDataType(s.Item2), Data = s.Item2 == DataType.Lookup
								? new CyviRel.Grpc.TypedValueUnion { Lookup = new CyviRel.Grpc.Lookup { ItemInfo = new CyviRel.Grpc.ItemInfo { Name = s.Item3 } } }
								: s.Item2 == DataType.MultiSelectLookup
								? new CyviRel.Grpc.TypedValueUnion { MultiSelectLookup = new CyviRel.Grpc.MultiSelectLookup { Values = { new CyviRel.Grpc.Lookup { ItemInfo = new CyviRel.Grpc.ItemInfo { Name = s.Item3 } } } } }
								: new CyviRel.Grpc.TypedValueUnion { Text = s.Item3 } }
						}
					});
				}
				return Task.FromResult(reply);
			}

			public override Task<PredictorGrpc.GetStatusReply> GetStatus(PredictorGrpc.GetStatusRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				var status = server.GetStatus(request.ModelId?.PropertyId, request.IncludeAllStatuses);
				var reply = new PredictorGrpc.GetStatusReply { ClassifierModelRetrievalStatus = status.ClassifierModelRetrievalStatus.Convert() };
				reply.ModelStatuses.AddRange(status.ModelStatuses.ToModelStatus());
				reply.PatternStatuses.AddRange(status.PatternStatuses.ToPatternStatus());
				reply.PropertiesQueuedForIndexing.AddRange(status.PropertiesQueuedForIndexing);
				return Task.FromResult(reply);
			}

			public override Task<Empty> Delete(PredictorGrpc.DeleteRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				server.Delete(request.ModelId?.PropertyId);
				return Task.FromResult(new Empty());
			}
		}
	}
}
