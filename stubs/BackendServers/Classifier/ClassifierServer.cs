// Stands in for the cloud document-classifier service, over HTTP (/classify, /train, /status,
// /delete) and gRPC (classifier.Classifier): it learns one text model per language and property
// from the labelled samples it is sent and classifies documents with the models it holds.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using Newtonsoft.Json;
using BackendServers.Grpc;
using BackendServers.Http;
using CyviRel.ServerBackends.ClassifierClient;
using CyviRel.ServerBackends.Common;

namespace BackendServers.Classifier
{
	public class ClassifierServer : StandInHttpServer
	{
		private readonly Dictionary<string, Tuple<TextModel, ModelStatus>> models = new Dictionary<string, Tuple<TextModel, ModelStatus>>();

		public ClassifierServer(string apiKey, string basePath = "") : base(apiKey, basePath)
		{
			Grpc = new StandInGrpcHost(apiKey);
			Grpc.Start(Authentication.BindService(new AuthenticationService(Grpc)), CyviRel.ServerBackends.ClassifierClient.Classifier.BindService(new ClassifierService(this)));
		}

		public StandInGrpcHost Grpc { get; }

		private static string Key(string language, string propertyId) => language + "|" + propertyId;

		/// <summary>
		/// Learns a model from the training samples (label, text) and measures it on the control
		/// samples, or on the training samples when there are none. The model replaces the one
		/// held only when its F-measure reaches the threshold.
		/// </summary>
		public ModelStatus Train(string language, string propertyId, double fMeasureThreshold, List<Tuple<string, string>> training, List<Tuple<string, string>> control)
		{
			var started = DateTime.UtcNow;
			var watch = Stopwatch.StartNew();
			var model = new TextModel(training);
			var confusion = model.Measure(control != null && control.Count > 0 ? control : training);
			var status = new ModelStatus { PropertyId = propertyId, LanguageId = language, TrainingStarted = started };
			foreach (var label in confusion.Keys.OrderBy(l => l))
			{
				var c = confusion[label];
				var classStatus = new ClassStatus(label, TextModel.FMeasure(c), TextModel.Precision(c), TextModel.Recall(c), c[0], c[1], c[2], c[3]);
				classStatus.DocumentCountsByLanguage = new Dictionary<string, int> { { language, model.DocumentCount(label) } };
				status.Add(classStatus);
			}
			status.FMeasure = status.Classes.Count == 0 ? 0 : status.Classes.Average(c => c.FMeasure);
			status.Precision = status.Classes.Count == 0 ? 0 : status.Classes.Average(c => c.Precision);
			status.Recall = status.Classes.Count == 0 ? 0 : status.Classes.Average(c => c.Recall);
			status.TruePositives = status.Classes.Sum(c => c.TruePositives);
			status.FalsePositives = status.Classes.Sum(c => c.FalsePositives);
			status.TrueNegatives = status.Classes.Sum(c => c.TrueNegatives);
			status.FalseNegatives = status.Classes.Sum(c => c.FalseNegatives);
			status.WasDeployed = status.Classes.Count > 1 && status.FMeasure >= fMeasureThreshold;
			status.TrainingDurationMs = watch.ElapsedMilliseconds;
			lock (models)
			{
				if (status.WasDeployed)
					models[Key(language, propertyId)] = Tuple.Create(model, status);
			}
			return status;
		}

		/// <summary>
		/// Classifies the text with every model held for its language, by property.
		/// </summary>
		public MultinomialClassificationResult Classify(string text, string language)
		{
			var result = new MultinomialClassificationResult();
			lock (models)
			{
				foreach (var entry in models.Values.Where(m => m.Item2.LanguageId == language))
					foreach (var label in entry.Item1.Classify(text))
						result.Add(entry.Item2.PropertyId, label.Item1, label.Item2);
			}
			if (result.ModelClassifications.Count == 0)
				result.errorLabels.Add($"No model is trained for language '{language}'.");
			return result;
		}

		public ModelStatus GetStatus(string language, string propertyId)
		{
			lock (models)
				return models.TryGetValue(Key(language, propertyId), out var entry) ? entry.Item2 : null;
		}

		public bool DeleteModels(string propertyId)
		{
			lock (models)
			{
				var keys = models.Where(m => m.Value.Item2.PropertyId == propertyId).Select(m => m.Key).ToList();
				keys.ForEach(k => models.Remove(k));
				return keys.Count > 0;
			}
		}

		/// <summary>
		/// The samples of a training zip: one folder per label, one file per document.
		/// </summary>
		public static List<Tuple<string, string>> ReadZip(byte[] zip)
		{
			var samples = new List<Tuple<string, string>>();
			if (zip == null)
				return samples;
			using (var archive = new ZipArchive(new MemoryStream(zip)))
			{
				foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0))
				{
					string name = entry.FullName.Replace('\\', '/');
					if (name.IndexOf('/') <= 0)
						continue;
					using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
						samples.Add(Tuple.Create(name.Substring(0, name.IndexOf('/')), reader.ReadToEnd()));
				}
			}
			return samples;
		}

		protected override async Task<StandInReply> HandleAsync(StandInRequest request)
		{
			switch (request.Path)
			{
				case "/classify":
				{
					var parts = await request.ReadMultipartAsync();
					var text = Encoding.UTF8.GetString(parts["file"].Item2);
					return StandInReply.Json(Classify(text, Encoding.UTF8.GetString(parts["language"].Item2)));
				}
				case "/train":
				{
					var parts = await request.ReadMultipartAsync();
					string Field(string name) => Encoding.UTF8.GetString(parts[name].Item2);
					var status = Train(Field("language"), Field("propertyId"), double.Parse(Field("fMeasure"), CultureInfo.InvariantCulture),
						ReadZip(parts["training"].Item2), parts.ContainsKey("control") ? ReadZip(parts["control"].Item2) : null);
					return StandInReply.Json(status);
				}
				case "/status":
				{
					var status = GetStatus(request.Query["language"], request.Query["propertyId"]);
					return status == null ? StandInReply.Error(HttpStatusCode.NotFound, "No such model.") : StandInReply.Json(status);
				}
				case "/delete":
					return DeleteModels(request.Query["propertyId"]) ? StandInReply.Json(true) : StandInReply.Error(HttpStatusCode.NotFound, "No such model.");
			}
			return StandInReply.Error(HttpStatusCode.NotFound, "Unknown operation " + request.Path);
		}

		public override void Dispose()
		{
			base.Dispose();
			Grpc.Dispose();
		}

		private class AuthenticationService : Authentication.AuthenticationBase
		{
			private readonly StandInGrpcHost host;

			public AuthenticationService(StandInGrpcHost host) => this.host = host;

			public override Task<LoginReply> Login(LoginRequest request, ServerCallContext context) => Task.FromResult(host.Login(request));
		}

		private class ClassifierService : CyviRel.ServerBackends.ClassifierClient.Classifier.ClassifierBase
		{
			private readonly ClassifierServer server;

			public ClassifierService(ClassifierServer server) => this.server = server;

			public override Task<ClassifyReply> Classify(ClassifyRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				var result = server.Classify(request.Contents.ToStringUtf8(), request.Language);
				var reply = ClassifyReplyExtensions.FromMultinomial(result);
				reply.MessageTexts.AddRange(result.errorLabels);
				return Task.FromResult(reply);
			}

			public override async Task Train(IAsyncStreamReader<TrainRequest> requestStream, IServerStreamWriter<TrainReply> responseStream, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				TrainRequest.Types.TrainParameters parameters = null;
				var samples = new List<Tuple<string, string>>();
				while (await requestStream.MoveNext())
				{
					var message = requestStream.Current;
					if (message.Parameters != null)
						parameters = message.Parameters;
					if (message.File != null)
						samples.Add(Tuple.Create(message.File.Label, message.File.Contents.ToStringUtf8()));
				}
				if (parameters == null)
					throw new RpcException(new Status(StatusCode.InvalidArgument, "The training parameters were not sent."));
				await responseStream.WriteAsync(new TrainReply { TrainStatus = TrainReply.Types.TrainStatus.FilesAccepted });
				await responseStream.WriteAsync(new TrainReply { TrainStatus = TrainReply.Types.TrainStatus.Training });
				var status = server.Train(parameters.Model.ModelLanguage, parameters.Model.PropertyId, parameters.FMeasure, samples, null);
				await responseStream.WriteAsync(new TrainReply
				{
					TrainStatus = status.WasDeployed ? TrainReply.Types.TrainStatus.Success : TrainReply.Types.TrainStatus.Failed,
					ModelStatus = StatusReplyExtensions.FromModelStatus(status)
				});
			}

			public override Task<StatusReply> GetStatus(StatusRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				var status = server.GetStatus(request.Model.ModelLanguage, request.Model.PropertyId);
				if (status == null)
					throw new RpcException(new Status(StatusCode.NotFound, "No such model."));
				return Task.FromResult(StatusReplyExtensions.FromModelStatus(status));
			}

			public override Task<Empty> Delete(DeleteRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				server.DeleteModels(request.PropertyId);
				return Task.FromResult(new Empty());
			}
		}
	}
}
