using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.ServerBackends.Common.Http;
using CyviRel.ServerBackends.MatcherClient.Utils;
using Newtonsoft.Json;
using MatcherTrainRequest = CyviRel.ServerBackends.Matcher.Grpc.TrainRequest;
using MatcherMatchRequest = CyviRel.ServerBackends.Matcher.Grpc.MatchRequest;
using MatcherMatchReply = CyviRel.ServerBackends.Matcher.Grpc.MatchReply;

namespace CyviRel.ServerBackends.MatcherClient
{
    /// <summary>
    /// The matcher service over HTTP: POST /train with the training data, POST /match with the text.
    /// </summary>
    public class MatcherClient : AbstractClient, IMatcherService
    {
        public MatcherClient(string endpoint, string vaultGuid, uint timeoutInSeconds, string clientId, string clientSecret, string apiKey, Dictionary<string, string> requestHeaders)
            : base(endpoint, vaultGuid, timeoutInSeconds, clientId, clientSecret, apiKey, requestHeaders)
        {
        }

        public async Task TrainAsync(TrainingData td, CancellationToken cancellationToken)
        {
            // The body is handed over as a callback, so PostAsync decides when, and how often, a
            // content object is built.
            await PostAsync("/train", () => new StringContent(JsonConvert.SerializeObject(td), Encoding.UTF8, "application/json"), cancellationToken);
        }

        public async Task TrainAsync(MatcherTrainRequest request, CancellationToken cancellationToken)
        {
            // The gRPC message is turned into the model form, so both overloads send the same
            // /train body.
            await TrainAsync(request.ToTrainingData(), cancellationToken);
        }

        public async Task<List<Match>> MatchAsync(string fileName, string text, bool analyzeFilename, CancellationToken cancellationToken)
        {
            // Json.NET writes these members under the names given here, such as "FileName", unless
            // its default settings rename them.
            var body = new { FileName = fileName, Text = text, AnalyzeFilename = analyzeFilename };
            return await PostAsync("/match", () => new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"),
                async (response) => JsonConvert.DeserializeObject<List<Match>>(await response.Content.ReadAsStringAsync()), cancellationToken);
        }

        public async Task<MatcherMatchReply> MatchAsync(MatcherMatchRequest request, CancellationToken cancellationToken)
        {
            return (await MatchAsync(request.FileName, request.Text, request.AnalyzeFilename, cancellationToken)).ToMatchReply();
        }
    }
}
