/*
 * Sends requests to a metadata prediction service by posting a JSON-serialized argument to a fixed
 * path and, where a result is expected, deserializing the response body. Every method goes through
 * the inherited PostAsync, handing it a factory for the request content and, for prediction and
 * status, a callback that reads the reply. Configure, train and delete use the overload without a
 * reply callback.
 */
using CyviRel.ServerBackends.Common.Http;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Request;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Response;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ServerBackends.MetadataPredictor.Client
{
	public partial class MetadataPredictorClient : AbstractClient, IMetadataPredictorService
	{
		/// <summary>
		/// All settings go to the base class unchanged; this class holds no state of its own.
		/// </summary>
		public MetadataPredictorClient(string endpoint, string vaultGuid, uint timeoutInSeconds, string clientId, string clientSecret, string apiKey, Dictionary<string, string> requestHeaders)
			: base(endpoint, vaultGuid, timeoutInSeconds, clientId, clientSecret, apiKey, requestHeaders)
		{
		}

		public async Task<PredictionResponse> PredictAsync(PredictionRequest request, CancellationToken cancellationToken)
		{
			// The response callback reads the whole body as a string before Newtonsoft.Json turns
			// it into a PredictionResponse.
			return await PostAsync("/predict",
				() =>
				{
					string content = JsonConvert.SerializeObject(request);
					return new StringContent(content, Encoding.UTF8, "application/json");
				},
				async (response) =>
				{
					string content = await response.Content.ReadAsStringAsync();
					return JsonConvert.DeserializeObject<PredictionResponse>(content);
				},
				cancellationToken);
		}

		public async Task ConfigureAsync(Configuration.MetadataPredictorConfiguration configuration, CancellationToken cancellationToken)
		{
			// No response callback is given, so nothing from the reply body is returned to the
			// caller.
			await PostAsync("/configure",
                () =>
			    {
					string content = JsonConvert.SerializeObject(configuration);
					return new StringContent(content, Encoding.UTF8, "application/json");
				},
			    cancellationToken);
		}

		public async Task<StatusResponse> GetStatusAsync(ModelIdentifier modelId, bool includeAllStatuses, CancellationToken cancellationToken)
		{
			// The flag is formatted with bool.ToString, so true becomes "/status?all=True" and
			// false becomes "/status?all=False".
			return await PostAsync($"/status?all={includeAllStatuses}",
				() =>
				{
					string content = JsonConvert.SerializeObject(modelId);
					return new StringContent(content, Encoding.UTF8, "application/json");
				},
				async (response) =>
				{
					string content = await response.Content.ReadAsStringAsync();
					return JsonConvert.DeserializeObject<StatusResponse>(content);
				},
				cancellationToken);
		}

		public async Task TrainAsync(ModelIdentifier modelId, CancellationToken cancellationToken)
		{
			// Training is requested by posting only the serialized model identifier.
			await PostAsync("/train",
                () =>
				{
					string content = JsonConvert.SerializeObject(modelId);
					return new StringContent(content, Encoding.UTF8, "application/json");
				},
			    cancellationToken);
		}

		public async Task DeleteAsync(ModelIdentifier modelId, CancellationToken cancellationToken)
		{
			// Deletion is also sent as a POST, with the model identifier as the JSON body.
			await PostAsync("/delete",
                () =>
				{
					string content = JsonConvert.SerializeObject(modelId);
					return new StringContent(content, Encoding.UTF8, "application/json");
				},
			    cancellationToken);
		}
	}
}
