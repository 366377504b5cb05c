using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BackendServers.Indexer;
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.ServerBackends.Indexer.Client;
using Xunit;
using GrpcStructs = CyviRel.Grpc;
using ObjVer = CyviRel.ServerBackends.Common.Model.ObjVer;

namespace KnowledgeGraph.Tests
{
	/// <summary>
	/// The indexer client against the indexer stand-in: index, delete, key vault verify and configure,
	/// over HTTP and gRPC.
	/// </summary>
	public class IndexerClientTests : IDisposable
	{
		/// <summary>
		/// The same key is given to the server and, by default, to every client, so only an
		/// explicit different key is refused.
		/// </summary>
		private const string Key = "indexer-key";
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own server with an empty
		/// object store and key server.
		/// </summary>
		private readonly IndexerServer server = new IndexerServer(Key);

		public void Dispose() => server.Dispose();

		/// <summary>
		/// The key is a parameter so one test can pass a key the server does not hold.
		/// </summary>
		private IndexerClient HttpClient(string key = Key) => new IndexerClient(server.Endpoint, "{vault}", 30, "client", "secret", key, new Dictionary<string, string>());

		/// <summary>
		/// The gRPC client reaches the server on loopback at the port the server reports.
		/// </summary>
		private IndexerGrpcClient GrpcClient() => new IndexerGrpcClient("127.0.0.1", "{vault}", "client", "secret", Key, new Dictionary<string, string>(), server.Grpc.Port);

		private static VaultObject Document(int id, string text) => new VaultObject
		{
			ObjVer = new ObjVer { Type = 0, Id = id, Version = 1 },
			PropertyValues = new List<PropertyValue>(),
			Files = new List<ObjectFile> { new ObjectFile { PlainText = text } }
		};

		/// <summary>
		/// Version 2 is fixed so the gRPC test can check that the server stores the version it was
		/// sent.
		/// </summary>
		private static GrpcStructs.ObjVer GrpcObjVer(int id) => new GrpcStructs.ObjVer
		{
			ObjId = new GrpcStructs.ObjID { Type = 0, ItemId = new GrpcStructs.ItemID { InternalId = id } },
			Version = new GrpcStructs.ObjVerVersion { InternalVersion = 2 }
		};

		[Fact]
		public async Task HttpIndexesThenDeletesAndAMissingObjectIs404()
		{
			using (var client = HttpClient())
			{
				Assert.True(await client.BatchIndexAsync(new List<VaultObject> { Document(1, "contract"), Document(2, "invoice") }, CancellationToken.None));
				// Objects are stored by "type/id": type 0 with ids 1 and 2 gives "0/1" and "0/2".
				Assert.Equal(new[] { "0/1", "0/2" }, server.Objects.Keys.OrderBy(k => k));
				Assert.Equal("invoice", server.Objects["0/2"].Texts.Single());

				// Version -1 is passed to delete the object by id, and afterwards only "0/2" is
				// left.
				await client.DeleteAsync(new ObjVer { Type = 0, Id = 1, Version = -1 }, CancellationToken.None);
				Assert.Equal(new[] { "0/2" }, server.Objects.Keys);

				// Over HTTP, deleting an object that is already gone throws and carries a 404
				// status; it does not return quietly.
				var missing = await Assert.ThrowsAsync<HttpClientException>(() => client.DeleteAsync(new ObjVer { Type = 0, Id = 1, Version = -1 }, CancellationToken.None));
				Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
			}
		}

		[Fact]
		public async Task HttpIsRefusedWithAWrongApiKey()
		{
			using (var client = HttpClient("wrong"))
			{
				// Any exception will do here; the test only requires that the batch is refused and
				// nothing is stored.
				await Assert.ThrowsAnyAsync<Exception>(() => client.BatchIndexAsync(new List<VaultObject> { Document(1, "x") }, CancellationToken.None));
				Assert.Empty(server.Objects);
			}
		}

		[Fact]
		public async Task GrpcStreamsIndexRepliesAndDeleteAnswersWithAStatus()
		{
			using (var client = GrpcClient())
			{
				var replies = new List<IndexReply>();
				var request = new IndexRequest { VaultObj = new CyviRel.ServerBackends.Common.VaultObj { ObjVer = GrpcObjVer(7) } };
				request.VaultObj.Files.Add(new CyviRel.ServerBackends.Common.ObjectFile { PlainText = "minutes" });
				Assert.True(await client.BatchIndexAsync(new List<IndexRequest> { request }, CancellationToken.None, new SyncProgress(replies)));
				Assert.Single(replies);
				Assert.True(replies[0].Success);
				// The stored version is the 2 set by GrpcObjVer.
				Assert.Equal(2, server.Objects["0/7"].Version);

				// Over gRPC a delete reports a status instead of throwing: Deleted the first time,
				// Missing on the repeat.
				Assert.Equal(DeleteStatus.Deleted, await client.DeleteAsync(new DeleteRequest { ObjectVer = GrpcObjVer(7) }, CancellationToken.None));
				Assert.Equal(DeleteStatus.Missing, await client.DeleteAsync(new DeleteRequest { ObjectVer = GrpcObjVer(7) }, CancellationToken.None));
			}
		}

		[Fact]
		public async Task KeyVaultIsVerifiedAndConfiguredOnlyForAKeyTheKeyServerHolds()
		{
			server.KeyServer.AddKey("customer-key", "tenant", "kv-client", "kv-secret");
			// The key server accepts only a request that matches the registered name, tenant,
			// client and secret; wrongSecret differs only in the secret.
			var good = new KeyVaultConfigureRequest { Name = "customer-key", AzTenant = "tenant", ClientId = "kv-client", ClientSecret = "kv-secret", Enabled = true };
			var wrongSecret = new KeyVaultConfigureRequest { Name = "customer-key", AzTenant = "tenant", ClientId = "kv-client", ClientSecret = "other", Enabled = true };
			using (var http = HttpClient())
			using (var grpc = GrpcClient())
			{
				// Both clients talk to the same key server, so a result over one transport holds
				// for the other.
				Assert.True((await http.KeyVaultVerifyAsync(good, CancellationToken.None)).Success);
				var refused = await grpc.KeyVaultVerifyAsync(wrongSecret, CancellationToken.None);
				Assert.False(refused.Success);
				Assert.Contains("denied", refused.Message);

				// A refused configure must leave the key server with no configured key.
				Assert.False((await http.KeyVaultConfigureAsync(wrongSecret, CancellationToken.None)).Success);
				Assert.Null(server.KeyServer.Configured);
				Assert.True((await grpc.KeyVaultConfigureAsync(good, CancellationToken.None)).Success);
				Assert.Equal("customer-key", server.KeyServer.Configured.Name);
			}
		}

		/// <summary>
		/// Collects index replies for the test to check after BatchIndexAsync returns.
		/// </summary>
		private class SyncProgress : IProgress<IndexReply>
		{
			private readonly List<IndexReply> replies;

			public SyncProgress(List<IndexReply> replies)
			{
				this.replies = replies;
			}

			public void Report(IndexReply value)
			{
				// Adding under a lock on the list keeps reports from different threads from
				// corrupting it.
				lock (replies)
					replies.Add(value);
			}
		}
	}
}
