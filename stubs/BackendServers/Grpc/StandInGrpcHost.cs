// Stands in for the gRPC front of the cloud AI backends: a Grpc.Core server on 127.0.0.1 that
// signs clients in (API key check, JSON web token), refuses calls without a valid token as
// "unauthenticated", and answers the standard health check for its service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using BackendServers.Http;
using CyviRel.ServerBackends.Common;

namespace BackendServers.Grpc
{
	public class StandInGrpcHost : IDisposable
	{
		private static readonly Marshaller<byte[]> Bytes = Marshallers.Create(b => b, b => b);
		private readonly HashSet<string> tokens = new HashSet<string>();
		private Server server;

		public StandInGrpcHost(string apiKey)
		{
			ApiKey = apiKey;
		}

		public string ApiKey { get; }

		public int Port { get; private set; }

		/// <summary>
		/// Starts serving the given services, with the health check, on a free port.
		/// </summary>
		public void Start(params ServerServiceDefinition[] services)
		{
			server = new Server { Ports = { new ServerPort("127.0.0.1", 0, ServerCredentials.Insecure) } };
			foreach (var service in services)
				server.Services.Add(service);
			server.Services.Add(ServerServiceDefinition.CreateBuilder()
				.AddMethod(new Method<byte[], byte[]>(MethodType.Unary, "grpc.health.v1.Health", "Check", Bytes, Bytes),
					new UnaryServerMethod<byte[], byte[]>((request, context) => Task.FromResult(new byte[] { 0x08, 0x01 })))
				.Build());
			server.Start();
			Port = server.Ports.First().BoundPort;
		}

		public LoginReply Login(LoginRequest request)
		{
			if (request.ApiKey != ApiKey || string.IsNullOrEmpty(request.ClientId) || string.IsNullOrEmpty(request.Secret) || string.IsNullOrEmpty(request.VaultGuid))
				throw new RpcException(new Status(StatusCode.Unauthenticated, "Invalid credentials."));
			string jwt = Tokens.Issue(request.ClientId, request.VaultGuid);
			lock (tokens)
				tokens.Add(jwt);
			return new LoginReply { Jwt = jwt };
		}

		/// <summary>
		/// Throws "unauthenticated" unless the call carries a token handed out by <see cref="Login"/>.
		/// </summary>
		public void Authorize(ServerCallContext context)
		{
			string authorization = context.RequestHeaders.FirstOrDefault(h => h.Key == "authorization")?.Value;
			string token = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7) : null;
			lock (tokens)
			{
				if (token == null || !tokens.Contains(token))
					throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthorized."));
			}
		}

		/// <summary>
		/// Makes every token handed out so far invalid, as when they expire.
		/// </summary>
		public void ExpireTokens()
		{
			lock (tokens)
				tokens.Clear();
		}

		public void Dispose()
		{
			server?.ShutdownAsync().Wait();
			server = null;
		}
	}
}
