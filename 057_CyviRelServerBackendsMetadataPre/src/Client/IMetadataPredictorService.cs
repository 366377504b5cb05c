using Grpc.Core;
using CyviRel.ServerBackends.Common;
using CyviRel.ServerBackends.MetadataPredictor.Client.Configuration;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Request;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Response;
using CyviRel.ServerBackends.MetadataPredictor.Grpc;
using System;
using System.Threading;
using System.Threading.Tasks;
using ModelIdentifier = CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier;

namespace CyviRel.ServerBackends.MetadataPredictor.Client
{
    /// <summary>
    /// Provides access to the Metadata Predictor service.
    /// </summary>
    public interface IMetadataPredictorService
    {
        /// <summary>
        /// Updates the configuration of the Metadata Predictor.
        /// </summary>
        /// <param name="configuration">A new configuration.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task ConfigureAsync(MetadataPredictorConfiguration configuration, CancellationToken cancellationToken);

        /// <summary>
        /// Updates the configuration of the Metadata Predictor.
        /// </summary>
        /// <param name="configuration">A new configuration.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task ConfigureAsync(ConfigureRequest configuration, CancellationToken cancellationToken);

        /// <summary>
        /// Updates the configuration of the Metadata Predictor.
        /// </summary>
        /// <param name="configuration">A new configuration.</param>
        /// <param name="callOptions">The call options.</param>
        Task ConfigureAsync(ConfigureRequest configuration, CallOptions callOptions = default);

        /// <summary>
        /// Gets the model training status.
        /// </summary>
        /// <param name="modelId">The model ID.</param>
        /// <param name="includeAllStatuses">Whether to include all statuses or only the latest one.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns model retrieval status and model statuses.</returns>
        Task<StatusResponse> GetStatusAsync(ModelIdentifier modelId, bool includeAllStatuses, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the model training status.
        /// </summary>
        /// <param name="request">The status request.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns model retrieval status and model statuses.</returns>
        Task<GetStatusReply> GetStatusAsync(GetStatusRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the model training status.
        /// </summary>
        /// <param name="request">The status request.</param>
        /// <param name="callOptions">The call options.</param>
        /// <returns>Returns model retrieval status and model statuses.</returns>
        Task<GetStatusReply> GetStatusAsync(GetStatusRequest request, CallOptions callOptions = default);

        /// <summary>
        /// Makes the prediction.
        /// </summary>
        /// <param name="request">The prediction request.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns the prediction response.</returns>
        Task<PredictionResponse> PredictAsync(PredictionRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Makes the prediction.
        /// </summary>
        /// <param name="request">The prediction request.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns the prediction response.</returns>
        Task<PredictReply> PredictAsync(PredictRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Makes the prediction.
        /// </summary>
        /// <param name="request">The prediction request.</param>
        /// <param name="callOptions">The call options.</param>
        /// <returns>Returns the prediction response.</returns>
        Task<PredictReply> PredictAsync(PredictRequest request, CallOptions callOptions = default);

        /// <summary>
        /// Initiates training of the model.
        /// </summary>
        /// <param name="modelId">The model ID.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task TrainAsync(ModelIdentifier modelId, CancellationToken cancellationToken);

        /// <summary>
        /// Initiates training of the model.
        /// </summary>
        /// <param name="request">The training request.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task TrainAsync(TrainRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Initiates training of the model.
        /// </summary>
        /// <param name="request">The training request.</param>
        /// <param name="callOptions">The call options.</param>
        Task TrainAsync(TrainRequest request, CallOptions callOptions = default);

        /// <summary>
        /// Deletes the model.
        /// </summary>
        /// <param name="modelId">The model ID.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task DeleteAsync(ModelIdentifier modelId, CancellationToken cancellationToken);

        /// <summary>
        /// Deletes the model.
        /// </summary>
        /// <param name="request">The delete request.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task DeleteAsync(DeleteRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Deletes the model.
        /// </summary>
        /// <param name="request">The delete request.</param>
        /// <param name="callOptions">The call options.</param>
        Task DeleteAsync(DeleteRequest request, CallOptions callOptions = default);

        /// <summary>
        /// Gets the health status of Metadata Predictor service.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns the health status and detailed description.</returns>
        Task<Tuple<bool, string>> HealthCheckAsync(CancellationToken cancellationToken);
    }
}
