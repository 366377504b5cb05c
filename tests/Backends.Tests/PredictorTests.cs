using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BackendServers.Predictor;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client;
using CyviRel.ServerBackends.MetadataPredictor.Client.Configuration;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Request;
using Newtonsoft.Json.Linq;
using Xunit;
using PredictorGrpc = CyviRel.ServerBackends.MetadataPredictor.Grpc;

namespace Backends.Tests
{
	public class PredictorTests : IDisposable
	{
		private const string Key = "predictor-key";
		private const int Customer = 1020;
		private readonly PredictorServer server = new PredictorServer(Key);

		/// <summary>
		/// Four indexed documents, two for each customer value 5 and 6. This gives two values with
		/// two samples each for training.
		/// </summary>
		public PredictorTests()
		{
			server.Index("Order of ACME Ltd for steel pipes", new Dictionary<int, string> { [Customer] = "5" });
			server.Index("ACME Ltd delivery of steel pipes", new Dictionary<int, string> { [Customer] = "5" });
			server.Index("Globex Corporation invoice for software licences", new Dictionary<int, string> { [Customer] = "6" });
			server.Index("Software support agreement with Globex Corporation", new Dictionary<int, string> { [Customer] = "6" });
		}

		/// <summary>
		/// The Customer property as a lookup on value list 101.
		/// </summary>
		private static MetadataPredictorConfiguration Configuration() => new MetadataPredictorConfiguration
		{
			Enabled = true,
			Properties = new[] { new TrainingPropertyConfiguration { Id = Customer, ValueListId = 101, DataType = PropertyDataType.Lookup, ContentTypes = new PropertyContentType[0] } }
		};

		private MetadataPredictorClient HttpClient() => new MetadataPredictorClient(server.Endpoint, "{vault}", 30, "client", "secret", Key, new Dictionary<string, string>());

		private MetadataPredictorGrpcClient GrpcClient() => new MetadataPredictorGrpcClient("127.0.0.1", "{vault}", "client", "secret", Key, new Dictionary<string, string>(), server.Grpc.Port);

		private static VaultObject Document(string text) => new VaultObject
		{
			ObjVer = new ObjVer(), PropertyValues = new PropertyValue[0], Files = new[] { new ObjectFile { Id = 1, Version = 1, PlainText = text } }
		};

		[Fact]
		public async Task HttpConfigureTrainPredictStatusAndDelete()
		{
			using (var client = HttpClient())
			{
				await client.ConfigureAsync(Configuration(), CancellationToken.None);
				// Only the property id is set, which picks the model of the Customer property.
				await client.TrainAsync(new ModelIdentifier(null, Customer, null), CancellationToken.None);
				var status = await client.GetStatusAsync(new ModelIdentifier(null, Customer, null), false, CancellationToken.None);
				Assert.Equal(StatusType.Success, status.ModelStatuses.Single().Status);
				Assert.Equal(4, status.ModelStatuses.Single().DocumentCount);

				// "pipes" and "ACME" occur only in the documents of value 5.
				var prediction = await client.PredictAsync(new PredictionRequest { VaultObject = Document("new pipes from ACME"), PropertyDefIds = new[] { Customer } }, CancellationToken.None);
				var suggestion = prediction.Suggestions.Single();
				Assert.Equal(Customer, suggestion.PropertyDef);
				// The HTTP client returns the lookup value as a long item id, not as the indexed
				// string.
				Assert.Equal(5L, suggestion.Value);
				Assert.True(suggestion.Confidence > 0.5);

				await client.DeleteAsync(new ModelIdentifier(null, Customer, null), CancellationToken.None);
				// With include-all set, an empty list shows the model is gone, not merely
				// unfinished.
				Assert.Empty((await client.GetStatusAsync(new ModelIdentifier(null, Customer, null), true, CancellationToken.None)).ModelStatuses);
			}
		}

		[Fact]
		public async Task GrpcConfigureTrainPredictStatusAndDelete()
		{
			using (var client = GrpcClient())
			{
				var configure = new PredictorGrpc.ConfigureRequest { Configuration = new PredictorGrpc.ConfigureRequest.Types.MetadataPredictorConfiguration() };
				configure.Configuration.Properties.Add(new PredictorGrpc.ConfigureRequest.Types.TrainingPropertyConfiguration { Id = Customer, DataType = CyviRel.ServerBackends.Common.PropertyDataType.Lookup });
				await client.ConfigureAsync(configure, CancellationToken.None);
				await client.TrainAsync(new ModelIdentifier(null, Customer, null), CancellationToken.None);
				var status = await client.GetStatusAsync(new ModelIdentifier(null, Customer, null), false, CancellationToken.None);
				Assert.Equal(StatusType.Success, status.ModelStatuses.Single().Status);

				var request = new PredictorGrpc.PredictRequest { VaultObj = new CyviRel.ServerBackends.Common.VaultObj() };
				request.VaultObj.Files.Add(new CyviRel.ServerBackends.Common.ObjectFile { PlainText = "Globex software order" });
				request.PropertyDefIds.Add(Customer);
				var reply = await client.PredictAsync(request, new Grpc.Core.CallOptions(deadline: DateTime.UtcNow.AddSeconds(30)));
				// Over gRPC the predicted lookup arrives as the item name "6".
				Assert.Equal("6", reply.Suggestions.Single().PropertyValue.Value.Data.Lookup.ItemInfo.Name);

				await client.DeleteAsync(new ModelIdentifier(null, Customer, null), CancellationToken.None);
				Assert.Empty((await client.GetStatusAsync(new ModelIdentifier(null, Customer, null), true, CancellationToken.None)).ModelStatuses);
			}
		}

		[Fact]
		public async Task TrainingWithOneValueOnlyReportsTooFewSamples()
		{
			// Property 1021 has a single document and a single value, which is too few to train a
			// model.
			server.Index("Initech report", new Dictionary<int, string> { [1021] = "1" });
			using (var client = HttpClient())
			{
				var configuration = Configuration();
				configuration.Properties = new[] { new TrainingPropertyConfiguration { Id = 1021, DataType = PropertyDataType.Text, ContentTypes = new PropertyContentType[0] } };
				await client.ConfigureAsync(configuration, CancellationToken.None);
				// An identifier with nothing set trains every configured property.
				await client.TrainAsync(new ModelIdentifier(null, null, null), CancellationToken.None);
				var status = await client.GetStatusAsync(new ModelIdentifier(), true, CancellationToken.None);
				Assert.Equal(StatusType.NotEnoughSamples, status.ModelStatuses.Single().Status);
				var prediction = await client.PredictAsync(new PredictionRequest { VaultObject = Document("Initech"), PropertyDefIds = new[] { 1021 } }, CancellationToken.None);
				Assert.Empty(prediction.Suggestions);
			}
		}

		[Fact]
		public async Task GrpcStatusCallsLogInAgainAfterExpiry()
		{
			using (var client = GrpcClient())
			{
				// The first call logs in. After expiry the status call must log in again; the list
				// is empty because nothing was trained.
				await client.GetStatusAsync(new PredictorGrpc.GetStatusRequest { ModelId = new PredictorGrpc.ModelIdentifier() }, CancellationToken.None);
				server.Grpc.ExpireTokens();
				var reply = await client.GetStatusAsync(new PredictorGrpc.GetStatusRequest { ModelId = new PredictorGrpc.ModelIdentifier(), IncludeAllStatuses = true }, CancellationToken.None);
				Assert.Empty(reply.ModelStatuses);
			}
		}

		public void Dispose()
		{
			server.Dispose();
		}
	}
}
