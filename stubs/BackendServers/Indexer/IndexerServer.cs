// Stands in for the cloud knowledge-graph indexer, over HTTP (/index, /delete, /keyvault/verify,
// /keyvault/configure under /indexer) and gRPC (indexer.IndexerService): it keeps the objects it
// was sent (latest version per object, with their properties and file text), deletes those it is
// told to (404 / Missing when it does not hold them) and hands key vault requests to its key server.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Grpc.Core;
using Newtonsoft.Json;
using BackendServers.Grpc;
using BackendServers.Http;
using CyviRel.ServerBackends.Common;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.ServerBackends.Indexer.Client;
using IndexerGrpc = CyviRel.ServerBackends.Indexer.Client;

namespace BackendServers.Indexer
{
	public class IndexerServer : StandInHttpServer
	{
		private readonly Dictionary<string, IndexedObject> objects = new Dictionary<string, IndexedObject>();

		public IndexerServer(string apiKey) : base(apiKey, "/indexer")
		{
			Grpc = new StandInGrpcHost(apiKey);
			Grpc.Start(IndexerGrpc.Authentication.BindService(new AuthenticationService(Grpc)), IndexerGrpc.IndexerService.BindService(new IndexerService(this)));
		}

		public StandInGrpcHost Grpc { get; }

		public KeyServer.KeyServer KeyServer { get; } = new KeyServer.KeyServer();

		/// <summary>
		/// The objects held, by "type/id".
		/// </summary>
		public IDictionary<string, IndexedObject> Objects
		{
			get { lock (objects) return new Dictionary<string, IndexedObject>(objects); }
		}

		public void Index(string key, int version, IEnumerable<string> texts)
		{
			lock (objects)
				objects[key] = new IndexedObject { Version = version, Texts = texts.ToList() };
		}

		public bool Delete(string key)
		{
			lock (objects)
				return objects.Remove(key);
		}

		protected override Task<StandInReply> HandleAsync(StandInRequest request)
		{
			switch (request.Path)
			{
				case "/index":
					foreach (var obj in JsonConvert.DeserializeObject<List<VaultObject>>(request.Text))
						Index($"{obj.ObjVer.Type}/{obj.ObjVer.Id}", obj.ObjVer.Version, (obj.Files ?? Enumerable.Empty<CyviRel.ServerBackends.Common.Model.ObjectFile>()).Select(f => f.PlainText));
					return Task.FromResult(StandInReply.Json(true));
				case "/delete":
					var objVer = JsonConvert.DeserializeObject<CyviRel.ServerBackends.Common.Model.ObjVer>(request.Text);
					return Task.FromResult(Delete($"{objVer.Type}/{objVer.Id}") ? StandInReply.Json(true) : StandInReply.Error(HttpStatusCode.NotFound, "Object not indexed."));
				case "/keyvault/verify":
					return Task.FromResult(StandInReply.Json(KeyServer.Verify(JsonConvert.DeserializeObject<KeyVaultConfigureRequest>(request.Text))));
				case "/keyvault/configure":
					return Task.FromResult(StandInReply.Json(KeyServer.Configure(JsonConvert.DeserializeObject<KeyVaultConfigureRequest>(request.Text))));
			}
			return Task.FromResult(StandInReply.Error(HttpStatusCode.NotFound, "Unknown path."));
		}

		public override void Dispose()
		{
			base.Dispose();
			Grpc.Dispose();
		}

		public class IndexedObject
		{
			public int Version { get; set; }
			public List<string> Texts { get; set; }
		}

		private class AuthenticationService : IndexerGrpc.Authentication.AuthenticationBase
		{
			private readonly StandInGrpcHost host;

			public AuthenticationService(StandInGrpcHost host)
			{
				this.host = host;
			}

			public override Task<LoginReply> Login(LoginRequest request, ServerCallContext context) => Task.FromResult(host.Login(request));
		}

		private class IndexerService : IndexerGrpc.IndexerService.IndexerServiceBase
		{
			private readonly IndexerServer server;

			public IndexerService(IndexerServer server)
			{
				this.server = server;
			}

			public override async Task BatchIndex(IAsyncStreamReader<IndexRequest> requestStream, IServerStreamWriter<IndexReply> responseStream, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				while (await requestStream.MoveNext())
				{
					var obj = requestStream.Current.VaultObj;
					var id = obj?.ObjVer?.ObjId;
					if (id?.ItemId == null)
					{
						await responseStream.WriteAsync(new IndexReply { Success = false, Response = "Object version missing." });
						continue;
					}
					server.Index($"{id.Type}/{id.ItemId.InternalId}", obj.ObjVer.Version?.InternalVersion ?? 0, obj.Files.Select(f => f.PlainText));
					await responseStream.WriteAsync(new IndexReply { Success = true, Response = $"Indexed {id.Type}/{id.ItemId.InternalId}." });
				}
			}

			public override Task<DeleteReply> Delete(DeleteRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				var id = request.ObjectVer?.ObjId;
				if (id?.ItemId == null)
					return Task.FromResult(new DeleteReply { Status = DeleteStatus.Error });
				return Task.FromResult(new DeleteReply { Status = server.Delete($"{id.Type}/{id.ItemId.InternalId}") ? DeleteStatus.Deleted : DeleteStatus.Missing });
			}

			public override Task<KeyVaultVerificationResponse> KeyVaultVerify(KeyVaultConfigureRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				return Task.FromResult(server.KeyServer.Verify(request));
			}

			public override Task<KeyVaultConfigureResponse> KeyVaultConfigure(KeyVaultConfigureRequest request, ServerCallContext context)
			{
				server.Grpc.Authorize(context);
				return Task.FromResult(server.KeyServer.Configure(request));
			}
		}
	}
}
