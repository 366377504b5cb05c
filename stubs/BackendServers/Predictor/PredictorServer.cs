// Stands in for the cloud metadata-predictor service, over HTTP (/configure, /train, /predict,
// /status, /delete) and gRPC (metadatapredictor.MetadataPredictorService): it keeps the objects
// handed to it for indexing, learns per configured property a text model from the files of the
// objects that have a value for it (the value being the label), and suggests values for new
// objects with the models it has trained.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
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
				samples.Add(new Sample { Text = text, Labels = new Dictionary<int, string>(labels) });
		}

		public void Configure(IEnumerable<Tuple<int, DataType>> configured)
		{
			lock (this)
			{
				properties.Clear();
				foreach (var property in configured)
					properties[property.Item1] = property.Item2;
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

		public List<ModelStatus> GetStatuses(int? propertyId, bool all)
		{
			lock (this)
				return models.Values.Select(m => m.Item2).Where(s => all || propertyId == null || s.PropertyId == propertyId).ToList();
		}

		public void Delete(int? propertyId)
		{
			lock (this)
				foreach (var id in models.Keys.Where(k => propertyId == null || k == propertyId).ToList())
					models.Remove(id);
		}

		private static object Value(DataType dataType, string label) =>
			dataType == DataType.Lookup || dataType == DataType.MultiSelectLookup
				? (object)new CyviRel.ServerBackends.Common.Model.Lookup { ValueListItemId = int.Parse(label) }
				: label;

		protected override Task<StandInReply> HandleAsync(StandInRequest request)
		{
			switch (request.Path)
			{
				case "/configure":
					Configure(request.Json["Properties"].Select(p => Tuple.Create((int)p["Id"], (DataType)(int)p["DataType"])));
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
					var json = request.Json;
					return Task.FromResult(StandInReply.Json(new StatusResponse
					{
						ModelStatuses = GetStatuses((int?)json["PropertyId"], string.Equals(request.Query["all"], "true", StringComparison.OrdinalIgnoreCase)),
						PatternStatuses = new List<PatternValidation>(),
						PropertiesQueuedForIndexing = new List<int>(),
						ClassifierModelRetrievalStatus = ModelRetrievalStatus.CannotBeResolved
					}));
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
				server.Configure(request.Configuration.Properties.Select(p => Tuple.Create(p.Id, p.DataType.Convert())));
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
								? new CyviRel.Grpc.TypedValueUnion { Lookup = new CyviRel.Grpc.Lookup { ItemInfo = new CyviRel.Grpc.ItemInfo { ObjId = new CyviRel.Grpc.ObjID { ItemId = new CyviRel.Grpc.ItemID { InternalId = int.Parse(s.Item3) } } } } }
								: new CyviRel.Grpc.TypedValueUnion { Text = s.Item3 } }
						}
					});
				}
				return Task.FromResult(reply);
			}

			public override Task<PredictorGrpc.GetStatusReply> GetStatus(PredictorGrpc.GetStatusRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				var reply = new PredictorGrpc.GetStatusReply { ClassifierModelRetrievalStatus = ModelRetrievalStatus.CannotBeResolved.Convert() };
				reply.ModelStatuses.AddRange(server.GetStatuses(request.ModelId?.PropertyId, request.IncludeAllStatuses).ToModelStatus());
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
