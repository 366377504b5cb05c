using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using CyviRel.ServerBackends.MetadataPredictor.Client.Utils;
using CyviRel.ServerBackends.MetadataPredictor.Grpc;

namespace CyviRel.ServerBackends.MetadataPredictor.Client
{
	/// <summary>
	/// The gRPC message forms of <see cref="IMetadataPredictorService"/> over HTTP: the model
	/// identifier is taken from the message and the answer converted back. Configure and Predict are
	/// sent over HTTP in their model forms only.
	/// </summary>
	public partial class MetadataPredictorClient
	{
		/// <summary>
		/// This always throws, and so does the CallOptions overload below, which forwards here.
		/// </summary>
		public Task ConfigureAsync(ConfigureRequest configuration, CancellationToken cancellationToken)
			=> throw new NotSupportedException("The HTTP service is configured with a MetadataPredictorConfiguration.");

		/// <summary>
		/// Only the cancellation token of callOptions is used; its headers and deadline are
		/// dropped.
		/// </summary>
		public Task ConfigureAsync(ConfigureRequest configuration, CallOptions callOptions = default)
			=> ConfigureAsync(configuration, callOptions.CancellationToken);

		public async Task<GetStatusReply> GetStatusAsync(GetStatusRequest request, CancellationToken cancellationToken)
		{
			var status = await GetStatusAsync(request.ModelId.ToModelIdentifier(), request.IncludeAllStatuses, cancellationToken);
			var reply = new GetStatusReply
			{
				ClassifierModelRetrievalStatus = status.ClassifierModelRetrievalStatus.Convert(),
				ClassifierModelStatus = status.ClassifierModelStatus?.Convert(),
			};
			// RepeatedField.AddRange throws on null, so a missing list becomes an empty repeated
			// field.
			reply.ModelStatuses.AddRange(status.ModelStatuses.ToModelStatus() ?? Enumerable.Empty<GetStatusReply.Types.ModelStatus>());
			reply.PatternStatuses.AddRange(status.PatternStatuses.ToPatternStatus() ?? Enumerable.Empty<GetStatusReply.Types.PatternValidation>());
			// The same applies here: a null list of queued properties adds nothing.
			reply.PropertiesQueuedForIndexing.AddRange(status.PropertiesQueuedForIndexing ?? Enumerable.Empty<int>());
			return reply;
		}

		public Task<GetStatusReply> GetStatusAsync(GetStatusRequest request, CallOptions callOptions = default)
			=> GetStatusAsync(request, callOptions.CancellationToken);

		public Task<PredictReply> PredictAsync(PredictRequest request, CancellationToken cancellationToken)
			=> throw new NotSupportedException("The HTTP service predicts from a PredictionRequest.");

		public Task<PredictReply> PredictAsync(PredictRequest request, CallOptions callOptions = default)
			=> PredictAsync(request, callOptions.CancellationToken);

		/// <summary>
		/// Only the model identifier of the request reaches the HTTP call.
		/// </summary>
		public Task TrainAsync(TrainRequest request, CancellationToken cancellationToken)
			=> TrainAsync(request.ModelId.ToModelIdentifier(), cancellationToken);

		public Task TrainAsync(TrainRequest request, CallOptions callOptions = default)
			=> TrainAsync(request, callOptions.CancellationToken);

		public Task DeleteAsync(DeleteRequest request, CancellationToken cancellationToken)
			=> DeleteAsync(request.ModelId.ToModelIdentifier(), cancellationToken);

		public Task DeleteAsync(DeleteRequest request, CallOptions callOptions = default)
			=> DeleteAsync(request, callOptions.CancellationToken);
	}
}
