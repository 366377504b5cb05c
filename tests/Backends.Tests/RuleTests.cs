using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BackendServers.Classifier;
using BackendServers.Predictor;
using CyviRel.ServerBackends.ClassifierClient;
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Common.Grpc;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client;
using CyviRel.ServerBackends.MetadataPredictor.Client.Configuration;
using ModelStatus = CyviRel.ServerBackends.ClassifierClient.ModelStatus;
using PropertyValueSuggestion = CyviRel.ServerBackends.MetadataPredictor.Client.Model.PropertyValueSuggestion;
using PredictionMetrics = CyviRel.ServerBackends.MetadataPredictor.Client.Model.PredictionMetrics;
using PropertyPredictionMetrics = CyviRel.ServerBackends.MetadataPredictor.Client.Model.PropertyPredictionMetrics;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Response;
using CyviRel.ServerBackends.MetadataPredictor.Client.Utils;
using Xunit;

namespace Backends.Tests
{
	/// <summary>
	/// The rules the backend jobs rest on: the gRPC conversion of predictions, the choice of a
	/// value-list suggestion, model status equality, gRPC detection and the token check at login.
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void PredictionsBecomeTypedGrpcValuesOfTheirDataType()
		{
			var reply = new PredictionResponse
			{
				Suggestions = new[]
				{
					new PropertyValueSuggestion { PropertyDef = 1, PropertyDataType = PropertyDataType.Date, Value = "2026-05-01", Confidence = 0.9 },
					new PropertyValueSuggestion { PropertyDef = 2, PropertyDataType = PropertyDataType.Lookup, Value = "ACME", Confidence = 0.8 },
					new PropertyValueSuggestion { PropertyDef = 3, PropertyDataType = PropertyDataType.MultiLineText, Value = "a\nb", Confidence = 0.7 },
				},
				Metrics = new[] { new PredictionMetrics { FileId = 4, PropertyMetrics = new[] { new PropertyPredictionMetrics { PropertyId = 1, CandidateCount = 2 } } } }
			}.ToPredictReply();

			// A date string becomes a UTC-midnight timestamp.
			var date = reply.Suggestions[0].PropertyValue.Value;
			Assert.Equal(CyviRel.Grpc.Datatype.Date, date.Type);
			Assert.Equal(new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc), date.Data.Date.ToDateTime());
			Assert.Equal(CyviRel.Grpc.Datatype.Lookup, reply.Suggestions[1].PropertyValue.Value.Type);
			// The lookup string is carried as the value-list item name.
			Assert.Equal("ACME", reply.Suggestions[1].PropertyValue.Value.Data.Lookup.ValueListItemInfo.Name);
			Assert.Equal("a\nb", reply.Suggestions[2].PropertyValue.Value.Data.MultiLineText);
			Assert.Equal(2, reply.Metrics.Single().PropertyMetrics.Single().CandidateCount);
		}

		[Fact]
		public void TheTopSuggestionIsTheMostConfidentLabelOfTheValueList()
		{
			var result = new MultinomialClassificationResult();
			// Labels have six ';'-separated fields, with the value list fifth and the item sixth.
			// For list 101, item 6 at 0.5 beats item 5 at 0.4. The 0.9 label of list 102 and the
			// plain label are ignored.
			result.Add("100", "a;b;c;d;101;5", 0.4);
			result.Add("100", "a;b;c;d;101;6", 0.5);
			result.Add("100", "a;b;c;d;102;7", 0.9);
			result.Add("200", "plain label", 0.99);
			Assert.True(result.TryGetTopSuggestionForValueList(101, out int item, out double confidence));
			Assert.Equal(6, item);
			Assert.Equal(0.5, confidence);
			// A list with no labels gives false and leaves the item at 0.
			Assert.False(result.TryGetTopSuggestionForValueList(103, out item, out confidence));
			Assert.Equal(0, item);
		}

		[Fact]
		public void ModelStatusesWithTheSameClassesInAnotherOrderAreEqual()
		{
			ModelStatus Status(params string[] labels)
			{
				var status = new ModelStatus { PropertyId = "100", LanguageId = "en", FMeasure = 0.9 };
				foreach (var label in labels)
					status.Add(new ClassStatus(label, 0.9, 0.9, 0.9, 1, 0, 1, 0));
				return status;
			}
			// Equality and the hash code ignore class order, so equal statuses also behave as one
			// key in sets and dictionaries.
			Assert.Equal(Status("A", "B"), Status("B", "A"));
			Assert.Equal(Status("A", "B").GetHashCode(), Status("B", "A").GetHashCode());
			// Repeating a label is not the same as having two distinct classes.
			Assert.NotEqual(Status("A", "B"), Status("A", "A"));
			var near = Status("B", "A");
			near.FMeasure = 0.905;
			// An F-measure off by 0.005 still counts as approximately equal.
			Assert.True(Status("A", "B").ApproximatelyEquals(near));
		}

		[Fact]
		public async Task GrpcIsDetectedOnTheGrpcPortOnly()
		{
			using (var server = new ClassifierServer("key"))
			{
				// A host with an https scheme is probed on the gRPC port. The plain HTTP port must
				// yield false rather than throw.
				Assert.True(await AbstractGrpcClient.IsGrpcEnabledAsync("https://127.0.0.1", server.Grpc.Port));
				Assert.False(await AbstractGrpcClient.IsGrpcEnabledAsync("127.0.0.1", server.Port));
			}
		}

		[Fact]
		public async Task KeyVerificationAcceptsATokenSignedWithTheKeyVaultsKeyAndRefusesAForgedOne()
		{
			// The key vault holds the signing key. ConfigureAsync succeeding shows that the
			// server's token passed verification.
			var keys = new BackendServers.KeyServer.KeyServer();
			keys.AddKey("signing-key", "tenant", "kv-client", "kv-secret");
			using (var vault = new BackendServers.KeyServer.KeyVaultServer(keys))
			using (var server = new PredictorServer("key"))
			{
				var configuration = new MetadataPredictorConfiguration { Properties = new TrainingPropertyConfiguration[0] };
				using (var client = new MetadataPredictorClient(server.Endpoint, "{vault}", 30, "client", "secret", "key", new Dictionary<string, string>()))
				{
					client.EnableKeyVerification("signing-key", vault.Uri, "tenant", "kv-client", "kv-secret", BackendServers.Http.Tokens.Issuer);
					await client.ConfigureAsync(configuration, CancellationToken.None);
				}
				// Unsigned (alg none) or claiming RS256, with the right issuer and a junk signature.
				var verification = new KeyVerification("signing-key", vault.Uri, "tenant", "kv-client", "kv-secret", BackendServers.Http.Tokens.Issuer);
				foreach (var alg in new[] { "none", "RS256" })
				{
					string forged = BackendServers.Http.Tokens.Encode(Encoding.UTF8.GetBytes("{\"alg\":\"" + alg + "\"}")) + "."
						+ BackendServers.Http.Tokens.Encode(Encoding.UTF8.GetBytes("{\"iss\":\"" + BackendServers.Http.Tokens.Issuer + "\"}")) + ".junk";
					// Both forged tokens carry the right issuer, yet each must be refused with
					// UnauthorizedAccessException.
					await Assert.ThrowsAsync<UnauthorizedAccessException>(() => verification.VerifyAsync(forged));
				}
			}
		}

		[Fact]
		public async Task AnEndpointThatIsNoUrlFailsTheNetworkCheckWithoutACall()
		{
			using (var client = new MetadataPredictorClient("not a url", "{vault}", 30, "client", "secret", "key", new Dictionary<string, string>()))
			{
				var result = await client.NetworkCheckAsync(CancellationToken.None);
				// An invalid endpoint is reported in SystemError instead of throwing.
				Assert.StartsWith("Invalid url", result.SystemError);
			}
		}
	}
}
