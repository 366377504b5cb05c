/*
 * Talks to a remote classification service over gRPC through one channel, built once in the
 * constructor and reused by every call. Each service method logs in first if no metadata is held,
 * creates a stub on the shared channel and passes the request, together with LoginAsync, to
 * RetryOnUnauthorizedAsync. LoginAsync stores the request headers plus a bearer token as the
 * metadata every later call sends. An Unauthenticated reply sets InvalidCredentials, after which
 * LoginAsync throws without contacting the server. Dispose shuts the channel down once.
 */
#nullable enable
using Grpc.Core;
using CyviRel.ServerBackends.Common;
using CyviRel.ServerBackends.Common.Grpc;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ServerBackends.ClassifierClient
{
	public sealed partial class ClassifierGrpcClient : AbstractGrpcClient, ITrainableClassifierService
	{
		public static readonly string DefaultProperty = "Classification";

		private readonly string host;
		private readonly int port;
		private readonly ChannelCredentials channelCredentials;
		private readonly string clientId;
		private readonly string clientSecret;
		private readonly string apiKey;
		private readonly string vaultGuid;
		private readonly Channel channel;

		/// <summary>
		/// Authentication metadata for the gRPC channel.
		/// </summary>
		private Metadata metadata;

		/// <summary>
		/// Indicates whether the client has been disposed or not
		/// </summary>
		private bool disposed = false;

		/// <summary>
		/// The credentials are kept so LoginAsync can use them, whether on a method's first call or
		/// when RetryOnUnauthorizedAsync is handed it.
		/// </summary>
		public ClassifierGrpcClient(string host, string vaultGuid, string clientId, string clientSecret, string apiKey, Dictionary<string, string>? requestHeaders, int port = 443) : base(host, "classifier", port, requestHeaders)
		{
			this.host = host;
			this.port = port;
			this.clientId = clientId;
			this.clientSecret = clientSecret;
			this.apiKey = apiKey;
			this.vaultGuid = vaultGuid;

			// Only port 443 gets TLS; any other port, for example 8080, gets an unencrypted
			// channel.
			channelCredentials = this.port == 443 ? new SslCredentials() : ChannelCredentials.Insecure;
			channel = new Channel(this.host, this.port, channelCredentials);

			InvalidCredentials = false;
		}

		public async Task LoginAsync(CancellationToken cancellationToken)
		{
			// Once a login has been refused as Unauthenticated, later attempts fail here without
			// another round trip.
			if (InvalidCredentials)
				throw new Exception("Unable to authenticate with server, ensure the ApiKey is correct.", new RpcException(new Status(StatusCode.Unauthenticated, "Invalid ApiKey")));

			var client = new Authentication.AuthenticationClient(channel);

			try
			{
				// A new Metadata is built on each login, so the authorization entry added below
				// replaces the previous token and does not pile up beside it.
				Metadata loginMetadata = new();
				if (RequestHeaders != null)
					foreach (var header in RequestHeaders)
						loginMetadata.Add(header.Key, header.Value);

				var loginReply = await client.LoginAsync(new LoginRequest
				{
					VaultGuid = vaultGuid,
					ClientId = clientId,
					Secret = clientSecret,
					ApiKey = apiKey,
				},
				new CallOptions().WithHeaders(loginMetadata).WithCancellationToken(cancellationToken));

				// If verification throws, the exception leaves this method before the assignment
				// below, so metadata keeps its previous value.
				await VerifyJwtAsync(loginReply.Jwt);

				loginMetadata.Add("authorization", "Bearer " + loginReply.Jwt);
				// Assigned only once the token entry has been added, so calls reading the field do
				// not pick up a half-built header set.
				metadata = loginMetadata;
			}
			catch (RpcException exception)
			{
				if (exception.StatusCode == StatusCode.Unauthenticated)
				{
					InvalidCredentials = true;
					throw new Exception("Unable to authenticate with server, ensure the ApiKey is correct.", exception);
				}
				if (exception.StatusCode == StatusCode.Unavailable)
				{
					throw new Exception("Unable to connect to server, ensure the service URI is correct.", exception);
				}
				// Status codes other than Unauthenticated and Unavailable are rethrown unchanged.
				throw;
			}
		}

		public async Task<ModelStatus?> GetStatusAsync(string modelLanguage, string propertyId)
			=> await GetStatusAsync(modelLanguage, propertyId, CancellationToken.None);
		public async Task<ModelStatus?> GetStatusAsync(string modelLanguage, string propertyId, CancellationToken cancellationToken)
		{
			// Login happens lazily on first use; the other service methods repeat this check.
			if (metadata is null)
			{
				await LoginAsync(cancellationToken);
			}

			var client = new Classifier.ClassifierClient(channel);

			var modelParams = new ModelParameters { ModelLanguage = modelLanguage, PropertyId = propertyId };

			// The lambda reads the metadata field each time it runs, so if it runs again after
			// LoginAsync it sends the new token.
			var statusReply = await RetryOnUnauthorizedAsync(
			async () =>
			{
				return await client.GetStatusAsync(
					new StatusRequest
					{
						Model = modelParams,
					},
					new CallOptions().WithHeaders(metadata)
						.WithCancellationToken(cancellationToken)
				);
			},
			LoginAsync);

			return statusReply.ToModelStatus();
		}

		public async Task<MultinomialClassificationResult?> ClassifyAsync(string filename, string extension, string contents, string fileLanguage, CancellationToken cancellationToken)
		{
			if (metadata is null)
			{
				await LoginAsync(cancellationToken);
			}

			var client = new Classifier.ClassifierClient(channel);

			var classifyReply = await RetryOnUnauthorizedAsync(
			async () =>
			{
				// The text contents are sent as UTF-8 bytes.
				return await client.ClassifyAsync(
					new ClassifyRequest
					{
						Filename = filename,
						Extension = extension,
						Contents = Google.Protobuf.ByteString.CopyFromUtf8(contents),
						Language = fileLanguage,
					},
					new CallOptions().WithHeaders(metadata)
						.WithCancellationToken(cancellationToken)
				);
			},
			LoginAsync);

			return classifyReply.ToMultinomial();
		}

		/// <summary>
		/// Trains and saves the specified model by streaming the given file samples to the service.
		/// </summary>
		/// <param name="statusUpdates">Progress reporting</param>
		public async Task<ModelStatus?> TrainBatchAsync(string modelLanguage, string propertyId, double fMeasureThreshold, IEnumerable<TrainRequest.Types.FileSample> fileSamples, CancellationToken cancellationToken, IProgress<TrainReply> statusUpdates)
		{
			if (metadata is null)
			{
				await LoginAsync(cancellationToken);
			}

			var client = new Classifier.ClassifierClient(channel);

			return await RetryOnUnauthorizedAsync(
				async () =>
				{
					// The using block disposes the streaming call on every exit path, including
					// the early null returns.
					using (var stream = client.Train(new CallOptions().WithHeaders(metadata).WithCancellationToken(cancellationToken)))
					{
						var start = new TrainRequest
						{
							Parameters = new TrainRequest.Types.TrainParameters { Model = new ModelParameters { ModelLanguage = modelLanguage, PropertyId = propertyId }, FMeasure = fMeasureThreshold },
						};
						// The first message carries only the parameters; each later message
						// carries one sample.
						await stream.RequestStream.WriteAsync(start);

						foreach (var file in fileSamples)
						{
							// A cancellation stops sending and returns null without completing the
							// request stream.
							if (cancellationToken.IsCancellationRequested)
								return null;

							var fileRequest = new TrainRequest { File = file };
							await stream.RequestStream.WriteAsync(fileRequest);
						}

						// Completing the request stream tells the server no more samples follow;
						// only then are replies read.
						await stream.RequestStream.CompleteAsync();

						while (await stream.ResponseStream.MoveNext())
						{
							var response = stream.ResponseStream.Current;
							// Both Success and Failed end the loop with the reported model status,
							// so a failed training returns a status rather than throwing; any
							// other status is passed to statusUpdates.
							if (response.TrainStatus == TrainReply.Types.TrainStatus.Success || response.TrainStatus == TrainReply.Types.TrainStatus.Failed)
								return response.ModelStatus.ToModelStatus();
							else
								statusUpdates.Report(response);

							if (cancellationToken.IsCancellationRequested)
								return null;
						}
						// Null when the server ends the stream without a Success or Failed reply.
						return null;
					}
				},
				LoginAsync);
		}

		public async Task<bool> DeleteModelsAsync(string propertyId)
			=> await DeleteModelsAsync(propertyId, CancellationToken.None);
		public async Task<bool> DeleteModelsAsync(string propertyId, CancellationToken cancellationToken)
		{
			if (metadata is null)
			{
				await LoginAsync(cancellationToken);
			}

			var client = new Classifier.ClassifierClient(channel);
			var deleteRequest = new DeleteRequest()
			{
				PropertyId = propertyId
			};

			return await RetryOnUnauthorizedAsync(
			async () =>
			{
				await client.DeleteAsync(deleteRequest,
					new CallOptions().WithHeaders(metadata)
						.WithCancellationToken(cancellationToken)
				);
				// True only means the delete call returned; RPC errors surface as exceptions
				// instead of false.
				return true;
			},
			LoginAsync);
		}

		#region IDisposable Support
		/// <summary>
		/// Dispose
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Dispose
		/// </summary>
		private void Dispose(bool disposing)
		{
			// A second Dispose returns here, so the channel is shut down only once.
			if (disposed) { return; }
			if (disposing)
			{
				// Blocks the caller until the channel shutdown has finished.
				channel.ShutdownAsync().GetAwaiter().GetResult();
			}

			disposed = true;
		}
		#endregion
	}
}
