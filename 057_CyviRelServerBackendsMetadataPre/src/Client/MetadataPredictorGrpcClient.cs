using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using CyviRel.ServerBackends.Common;
using CyviRel.ServerBackends.Common.Grpc;
using CyviRel.ServerBackends.MetadataPredictor.Client.Configuration;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Request;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Response;
using CyviRel.ServerBackends.MetadataPredictor.Client.Utils;
using CyviRel.ServerBackends.MetadataPredictor.Grpc;
using Google.Protobuf.WellKnownTypes;
using static CyviRel.ServerBackends.MetadataPredictor.Grpc.Authentication;
using static CyviRel.ServerBackends.MetadataPredictor.Grpc.MetadataPredictorService;
using ModelIdentifier = CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier;

namespace CyviRel.ServerBackends.MetadataPredictor.Client
{
	/// <summary>
	/// The metadata predictor service over gRPC. It logs in on the first call and again when the
	/// token has expired; TLS is used on port 443 only. Configure and Predict take the gRPC messages.
	/// </summary>
	public class MetadataPredictorGrpcClient : AbstractGrpcClient, IMetadataPredictorService, IDisposable
	{
		private readonly string clientId;
		private readonly string clientSecret;
		private readonly string apiKey;
		private readonly string vaultGuid;
		private readonly Channel channel;
		private Metadata metadata;
		private bool disposed;

		public MetadataPredictorGrpcClient(string host, string vaultGuid, string clientId, string clientSecret, string apiKey, Dictionary<string, string> requestHeaders, int port = 443)
			: base(host, "metadatapredictor", port, requestHeaders)
		{
			this.clientId = clientId;
			this.clientSecret = clientSecret;
			this.apiKey = apiKey;
			this.vaultGuid = vaultGuid;
			// TLS depends on the port alone. Any port other than 443 uses an insecure channel,
			// even if the server expects TLS.
			this.channel = new Channel(GetHost(host), port, port == 443 ? new SslCredentials() : ChannelCredentials.Insecure);
		}

		public async Task LoginAsync(CancellationToken cancellationToken)
		{
			// This flag is set by the Unauthenticated handler below and never cleared in this
			// class. After one rejection, every later login fails without contacting the server.
			if (this.InvalidCredentials)
			{
				throw new Exception("Unable to authenticate with server, ensure the ApiKey is correct.");
			}
			// The request headers are sent with the login call. They are then kept in the
			// metadata, so every later call sends them too.
			var loginMetadata = new Metadata();
			if (this.RequestHeaders != null)
			{
				foreach (var header in this.RequestHeaders)
				{
					loginMetadata.Add(header.Key, header.Value);
				}
			}
			try
			{
				var loginReply = await new AuthenticationClient(this.channel).LoginAsync(
					new LoginRequest { VaultGuid = this.vaultGuid, ClientId = this.clientId, Secret = this.clientSecret, ApiKey = this.apiKey },
					new CallOptions().WithHeaders(loginMetadata).WithCancellationToken(cancellationToken));
				// The token is verified before it is stored. If verification throws, the old
				// metadata, or null, stays in place, and that exception propagates as it is.
				await this.VerifyJwtAsync(loginReply.Jwt);
				loginMetadata.Add("authorization", "Bearer " + loginReply.Jwt);
				// The whole header set is swapped in at once, and only after a successful login.
				this.metadata = loginMetadata;
			}
			catch (RpcException ex) when (ex.StatusCode == StatusCode.Unauthenticated)
			{
				this.InvalidCredentials = true;
				throw new Exception("Unable to authenticate with server, ensure the ApiKey is correct.", ex);
			}
			catch (RpcException ex) when (ex.StatusCode == StatusCode.Unavailable)
			{
				throw new Exception("Unable to connect to server, ensure the service URI is correct.", ex);
			}
		}

		/// <summary>
		/// Only the ConfigureRequest overloads reach the server; this model form always throws.
		/// </summary>
		public Task ConfigureAsync(MetadataPredictorConfiguration configuration, CancellationToken cancellationToken)
			=> throw new NotSupportedException("The gRPC service is configured with a ConfigureRequest.");

		public Task ConfigureAsync(ConfigureRequest configuration, CancellationToken cancellationToken)
			=> ConfigureAsync(configuration, new CallOptions().WithCancellationToken(cancellationToken));

		/// <summary>
		/// WithToken is called inside the lambda, so each attempt picks up the metadata current at
		/// that moment.
		/// </summary>
		public async Task ConfigureAsync(ConfigureRequest configuration, CallOptions callOptions = default)
			=> await CallAsync(async client => await client.ConfigureAsync(configuration, WithToken(callOptions)), callOptions.CancellationToken);

		public async Task<StatusResponse> GetStatusAsync(ModelIdentifier modelId, bool includeAllStatuses, CancellationToken cancellationToken)
		{
			var reply = await GetStatusAsync(new GetStatusRequest { ModelId = ToGrpc(modelId), IncludeAllStatuses = includeAllStatuses }, cancellationToken);
			return new StatusResponse
			{
				ModelStatuses = reply.ModelStatuses.ToModelStatus(),
				PatternStatuses = reply.PatternStatuses.ToPatternStatus(),
				PropertiesQueuedForIndexing = reply.PropertiesQueuedForIndexing,
				ClassifierModelRetrievalStatus = reply.ClassifierModelRetrievalStatus.Convert(),
				ClassifierModelStatus = reply.ClassifierModelStatus?.ToClassifierModelStatus()
			};
		}

		public Task<GetStatusReply> GetStatusAsync(GetStatusRequest request, CancellationToken cancellationToken)
			=> GetStatusAsync(request, new CallOptions().WithCancellationToken(cancellationToken));

		public async Task<GetStatusReply> GetStatusAsync(GetStatusRequest request, CallOptions callOptions = default)
			=> await CallAsync(async client => await client.GetStatusAsync(request, WithToken(callOptions)), callOptions.CancellationToken);

		public Task<PredictionResponse> PredictAsync(PredictionRequest request, CancellationToken cancellationToken)
			=> throw new NotSupportedException("The gRPC service predicts from a PredictRequest.");

		public Task<PredictReply> PredictAsync(PredictRequest request, CancellationToken cancellationToken)
			=> PredictAsync(request, new CallOptions().WithCancellationToken(cancellationToken));

		public async Task<PredictReply> PredictAsync(PredictRequest request, CallOptions callOptions = default)
			=> await CallAsync(async client => await client.PredictAsync(request, WithToken(callOptions)), callOptions.CancellationToken);

		public Task TrainAsync(ModelIdentifier modelId, CancellationToken cancellationToken)
			=> TrainAsync(new TrainRequest { ModelId = ToGrpc(modelId) }, cancellationToken);

		public Task TrainAsync(TrainRequest request, CancellationToken cancellationToken)
			=> TrainAsync(request, new CallOptions().WithCancellationToken(cancellationToken));

		public async Task TrainAsync(TrainRequest request, CallOptions callOptions = default)
			=> await CallAsync(async client => await client.TrainAsync(request, WithToken(callOptions)), callOptions.CancellationToken);

		public Task DeleteAsync(ModelIdentifier modelId, CancellationToken cancellationToken)
			=> DeleteAsync(new DeleteRequest { ModelId = ToGrpc(modelId) }, cancellationToken);

		public Task DeleteAsync(DeleteRequest request, CancellationToken cancellationToken)
			=> DeleteAsync(request, new CallOptions().WithCancellationToken(cancellationToken));

		public async Task DeleteAsync(DeleteRequest request, CallOptions callOptions = default)
			=> await CallAsync(async client => await client.DeleteAsync(request, WithToken(callOptions)), callOptions.CancellationToken);

		/// <summary>
		/// Logs in on the first call, then runs the call, logging in again once if the token has expired.
		/// </summary>
		private async Task<T> CallAsync<T>(Func<MetadataPredictorServiceClient, Task<T>> call, CancellationToken cancellationToken)
		{
			if (this.metadata == null)
			{
				await this.LoginAsync(cancellationToken);
			}
			// A new stub is created per call, but all stubs share one channel.
			var client = new MetadataPredictorServiceClient(this.channel);
			return await this.RetryOnUnauthorizedAsync(() => call(client), this.LoginAsync);
		}

		/// <summary>
		/// The caller's options with the current token; read on each attempt so a retry sends the new one.
		/// </summary>
		private CallOptions WithToken(CallOptions callOptions)
		{
			// The precondition is that a login has already succeeded: enumerating a null
			// this.metadata throws. CallAsync guarantees this.
			var headers = new Metadata();
			foreach (var entry in this.metadata)
			{
				headers.Add(entry);
			}
			// Caller headers are appended after the login headers. gRPC metadata allows repeated
			// keys, so a caller's "authorization" is sent alongside the token rather than
			// replacing it.
			if (callOptions.Headers != null)
			{
				foreach (var entry in callOptions.Headers)
				{
					headers.Add(entry);
				}
			}
			return callOptions.WithHeaders(headers);
		}

		private static Grpc.ModelIdentifier ToGrpc(ModelIdentifier modelId) => new Grpc.ModelIdentifier
		{
			Id = modelId.Id,
			LanguageId = modelId.LanguageId ?? string.Empty,
			PropertyId = modelId.PropertyId,
			ClassId = modelId.ClassId,
			ClassPropertyId = modelId.ClassPropertyId
		};

		public void Dispose()
		{
			if (this.disposed)
			{
				return;
			}
			// Dispose blocks until the channel has shut down. disposed is set only afterwards, so
			// if shutdown throws, a later Dispose tries again.
			this.channel.ShutdownAsync().GetAwaiter().GetResult();
			this.disposed = true;
		}
	}
}
