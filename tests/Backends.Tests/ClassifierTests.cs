using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BackendServers.Classifier;
using CyviRel.ServerBackends.ClassifierClient;
using CyviRel.ServerBackends.Client.Http;
using Xunit;

namespace Backends.Tests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets its own server and file list.
	/// Dispose stops the server and deletes the files.
	/// </summary>
	public class ClassifierTests : IDisposable
	{
		private const string Key = "classifier-key";
		private readonly ClassifierServer server = new ClassifierServer(Key);
		private readonly List<string> files = new List<string>();

		/// <summary>
		/// Two labels with three short documents each. Their wording hardly overlaps, so a model
		/// trained on them separates the classes fully, which is why an F-measure of 1.0 is
		/// expected.
		/// </summary>
		internal static readonly Dictionary<string, string[]> Documents = new Dictionary<string, string[]>
		{
			["Invoice"] = new[] { "invoice total amount due payment bank account", "invoice number amount payment due date", "payment of the invoice amount to the account" },
			["Contract"] = new[] { "contract agreement between parties signed terms", "the parties agree to the terms of this agreement", "contract termination clause and signed agreement" },
		};

		private ClassifierClient HttpClient(string apiKey = Key) => new ClassifierClient(new HttpClientConfiguration
		{
			Endpoint = server.Endpoint, VaultGuid = "{vault}", ClientId = "client", ClientSecret = "secret", ApiKey = apiKey
		});

		private ClassifierGrpcClient GrpcClient(string apiKey = Key) => new ClassifierGrpcClient("127.0.0.1", "{vault}", "client", "secret", apiKey, null, server.Grpc.Port);

		private string Zip(Dictionary<string, string[]> documents)
		{
			// A Guid name keeps tests running in parallel from sharing a file. The path is
			// recorded so Dispose can delete it.
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
			// Each entry is stored as "label/docN.txt". The folder part becomes the class label,
			// giving the classes "Contract" and "Invoice" asserted below.
			using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
				foreach (var label in documents)
					for (int i = 0; i < label.Value.Length; i++)
						using (var writer = new StreamWriter(zip.CreateEntry($"{label.Key}/doc{i}.txt").Open()))
							writer.Write(label.Value[i]);
			files.Add(path);
			return path;
		}

		private string TextFile(string text)
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
			File.WriteAllText(path, text);
			files.Add(path);
			return path;
		}

		/// <summary>
		/// The same documents as the zip, sent as a stream of samples that each carry their label
		/// instead of a folder.
		/// </summary>
		private static IEnumerable<TrainRequest.Types.FileSample> Samples() =>
			Documents.SelectMany(d => d.Value.Select((text, i) => new TrainRequest.Types.FileSample
			{
				Filename = $"doc{i}", Extension = "txt", Label = d.Key, Contents = Google.Protobuf.ByteString.CopyFromUtf8(text)
			}));

		[Fact]
		public async Task HttpTrainFromZipDeploysAModelPerClass()
		{
			using (var client = HttpClient())
			{
				var status = await client.TrainBatchAsync(Zip(Documents), null, "en", "100", 0.5);
				Assert.True(status.WasDeployed);
				// The class order in the status is not relied on, so the labels are sorted before
				// comparing.
				Assert.Equal(new[] { "Contract", "Invoice" }, status.Classes.Select(c => c.ClassLabel).OrderBy(l => l));
				Assert.Equal(1.0, status.FMeasure, 3);
			}
		}

		[Fact]
		public async Task HttpClassifySuggestsTheClassOfTheText()
		{
			using (var client = HttpClient())
			{
				await client.TrainBatchAsync(Zip(Documents), null, "en", "100", 0.5);
				var result = await client.ClassifyAsync(TextFile("please pay the invoice amount"), 0, "en");
				Assert.Empty(result.errorLabels);
				// Takes the most confident class rather than relying on the order of the list.
				Assert.Equal("Invoice", result.ModelClassifications["100"].OrderByDescending(c => c.Confidence).First().ClassLabel);
			}
		}

		[Fact]
		public async Task HttpStatusAndDeleteModels()
		{
			using (var client = HttpClient())
			{
				await client.TrainBatchAsync(Zip(Documents), null, "en", "100", 0.5);
				Assert.Equal("100", (await client.GetStatusAsync("en", "100")).PropertyId);
				Assert.True(await client.DeleteModelsAsync("100"));
				// Once deleted, the status call fails with 404. A second delete still returns
				// true, so deleting a missing model is not an error.
				var missing = await Assert.ThrowsAsync<HttpClientException>(() => client.GetStatusAsync("en", "100"));
				Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
				Assert.True(await client.DeleteModelsAsync("100"));
			}
		}

		[Fact]
		public async Task HttpTrainingBelowTheThresholdKeepsNoModel()
		{
			using (var client = HttpClient())
			{
				// With a single class no model is deployed. Classifying then returns error labels
				// instead of throwing.
				var status = await client.TrainBatchAsync(Zip(new Dictionary<string, string[]> { ["Only"] = Documents["Invoice"] }), null, "en", "100", 0.5);
				Assert.False(status.WasDeployed);
				var result = await client.ClassifyAsync(TextFile("invoice"), 0, "en");
				Assert.NotEmpty(result.errorLabels);
			}
		}

		[Fact]
		public async Task GrpcTrainFromSampleStreamReportsProgress()
		{
			using (var client = GrpcClient())
			{
				var updates = new List<TrainReply.Types.TrainStatus>();
				// SyncProgress makes every update land before the await returns. The list must be
				// exactly FilesAccepted then Training.
				var status = await client.TrainBatchAsync("en", "100", 0.5, Samples(), CancellationToken.None, new SyncProgress<TrainReply>(r => updates.Add(r.TrainStatus)));
				Assert.True(status.WasDeployed);
				Assert.Equal(new[] { TrainReply.Types.TrainStatus.FilesAccepted, TrainReply.Types.TrainStatus.Training }, updates.ToArray());
			}
		}

		[Fact]
		public async Task GrpcClassifyStatusAndDelete()
		{
			using (var client = GrpcClient())
			{
				// The gRPC client also accepts a zip path.
				await client.TrainBatchAsync(Zip(Documents), null, "en", "100", 0.5, CancellationToken.None);
				var result = await client.ClassifyAsync("note", "txt", "the parties signed the agreement", "en", CancellationToken.None);
				Assert.Equal("Contract", result.ModelClassifications["100"].OrderByDescending(c => c.Confidence).First().ClassLabel);
				Assert.Equal(2, (await client.GetStatusAsync("en", "100")).Classes.Count);
				Assert.True(await client.DeleteModelsAsync("100"));
				Assert.Null(server.GetStatus("en", "100"));
			}
		}

		[Fact]
		public async Task GrpcWrongApiKeyIsRefusedAndNotSentAgain()
		{
			using (var client = GrpcClient("wrong"))
			{
				// gRPC failures arrive as a plain Exception wrapping an RpcException. The second
				// call must fail with the "Invalid ApiKey" detail.
				var first = await Assert.ThrowsAsync<Exception>(() => client.GetStatusAsync("en", "100"));
				Assert.IsType<Grpc.Core.RpcException>(first.InnerException);
				var second = await Assert.ThrowsAsync<Exception>(() => client.GetStatusAsync("en", "100"));
				Assert.Equal("Invalid ApiKey", ((Grpc.Core.RpcException)second.InnerException).Status.Detail);
			}
		}

		[Fact]
		public async Task GrpcLogsInAgainWhenTheTokenHasExpired()
		{
			using (var client = GrpcClient())
			{
				await client.TrainBatchAsync("en", "100", 0.5, Samples(), CancellationToken.None, new SyncProgress<TrainReply>(r => { }));
				// Invalidates the issued tokens on the server, so the next call succeeds only if
				// the client logs in again by itself.
				server.Grpc.ExpireTokens();
				Assert.NotNull(await client.GetStatusAsync("en", "100"));
			}
		}

		public void Dispose()
		{
			server.Dispose();
			files.ForEach(File.Delete);
		}
	}

	/// <summary>
	/// Reports on the calling thread, so the updates are there when the call returns.
	/// </summary>
	internal class SyncProgress<T> : IProgress<T>
	{
		private readonly Action<T> report;

		public SyncProgress(Action<T> report) => this.report = report;

		/// <summary>
		/// Progress&lt;T&gt; would post to a synchronization context or the thread pool. Calling
		/// the delegate directly keeps the reports in order and finished by the time the call
		/// returns.
		/// </summary>
		public void Report(T value) => report(value);
	}
}
