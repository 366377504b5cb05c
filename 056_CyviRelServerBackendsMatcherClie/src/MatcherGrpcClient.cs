/*
 * Gives training requests to a matcher service over one long-lived gRPC channel. Before sending,
 * it logs in with the vault GUID, client id, secret and API key, and keeps the returned bearer
 * token plus any configured request headers as call metadata. Training logs in lazily when no
 * metadata exists yet. It passes LoginAsync to the base retry helper as its unauthorized-recovery
 * step. A login rejected as unauthenticated sets a flag so later logins fail immediately. Disposal
 * shuts the channel down once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using CyviRel.ServerBackends.Common;
using CyviRel.ServerBackends.Common.Grpc;
using CyviRel.ServerBackends.Matcher.Grpc;
using static CyviRel.ServerBackends.Matcher.Grpc.Authentication;
using static CyviRel.ServerBackends.Matcher.Grpc.MatcherService;
using Google.Protobuf.WellKnownTypes;

namespace CyviRel.ServerBackends.MatcherClient
{
	public partial class MatcherGrpcClient : AbstractGrpcClient, IMatcherService, IDisposable
	{
		private readonly string host;
		private readonly int port;
		private readonly ChannelCredentials channelCredentials;
		private readonly string clientId;
		private readonly string clientSecret;
		private readonly string apiKey;
		private readonly string vaultGuid;
		private readonly Channel channel;
		/// <summary>
		/// Stays null until the first successful login, and each later login replaces it whole.
		/// </summary>
		private Metadata metadata;
		private bool disposed;

		public MatcherGrpcClient(string host, string vaultGuid, string clientId, string clientSecret, string apiKey, Dictionary<string, string> requestHeaders, int port = 443) : base(host, "matcher", port, requestHeaders)
		{
			this.host = host;
			this.port = port;
			this.clientId = clientId;
			this.clientSecret = clientSecret;
			this.apiKey = apiKey;
			this.vaultGuid = vaultGuid;
			// Port 443 selects TLS credentials, and any other port, such as 5000, opens an
			// unencrypted channel.
			this.channelCredentials = this.port == 443 ? new SslCredentials() : ChannelCredentials.Insecure;
			this.channel = new Channel(GetHost(this.host), this.port, this.channelCredentials);
			this.InvalidCredentials = false;
		}

		/// <inheritdoc />
		public async Task TrainAsync(TrainRequest request, CancellationToken cancellationToken)
		{
			if(this.metadata == null)
			{
				await this.LoginAsync(cancellationToken);
			}

			MatcherServiceClient client = new MatcherServiceClient(this.channel);

			// The lambda reads this.metadata each time it runs, so a retry after a re-login sends
			// the new token.
			await this.RetryOnUnauthorizedAsync<Empty>(async () => await client.TrainAsync(request, new CallOptions{}.WithHeaders(this.metadata).WithCancellationToken(cancellationToken)), this.LoginAsync);
		}

		public async Task LoginAsync(CancellationToken cancellationToken)
		{
			// Once an Unauthenticated reply sets this flag, every later login throws here without
			// calling the server.
			if(base.InvalidCredentials)
			{
				throw new Exception("Unable to authenticate with server, ensure the ApiKey is correct.");
			}

			AuthenticationClient client = new AuthenticationClient(this.channel);

			try
			{
				// The login call carries only the configured headers, because no token exists yet.
				Metadata metadata = new Metadata();
				if(this.RequestHeaders != null)
				{
					foreach(KeyValuePair<string, string> header in this.RequestHeaders)
					{
						metadata.Add(header.Key, header.Value);
					}
				}

				LoginReply loginReply = await client.LoginAsync(new LoginRequest{VaultGuid = this.vaultGuid, ClientId = this.clientId, Secret = this.clientSecret, ApiKey = this.apiKey}, new CallOptions().WithHeaders(metadata).WithCancellationToken(cancellationToken));
				// The token is checked before it is stored as the authorization header.
				await this.VerifyJwtAsync(loginReply.Jwt);
				this.metadata = new Metadata
				{
					{"authorization", "Bearer " + loginReply.Jwt}
				};

				if(this.RequestHeaders != null)
				{
					foreach(KeyValuePair<string, string> header in this.RequestHeaders)
					{
						this.metadata.Add(header.Key, header.Value);
					}
				}
			}
			catch (RpcException ex)
			{
				if(ex.StatusCode == StatusCode.Unauthenticated)
				{
					this.InvalidCredentials = true;
					throw new Exception("Unable to authenticate with server, ensure the ApiKey is correct.", ex);
				}

				if(ex.StatusCode == StatusCode.Unavailable)
				{
					throw new Exception("Unable to connect to server, ensure the service URI is correct.", ex);
				}

				// Status codes other than Unauthenticated and Unavailable reach the caller
				// unchanged.
				throw;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		private void Dispose(bool disposing)
		{
			if (this.disposed)
			{
				return;
			}

			if (disposing)
			{
				// Blocks the calling thread until the channel has finished shutting down.
				this.channel.ShutdownAsync().GetAwaiter().GetResult();
			}
			// Set after shutdown so that repeated Dispose calls return early.
			this.disposed = true;
		}
	}
}
