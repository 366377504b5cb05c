/*
 * Declares the matcher client contract. Training and matching each come in two overloads: one
 * takes the client's own types, and the other takes the gRPC request and reply messages named by
 * the aliases below.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.ServerBackends.MatcherClient;
using MatcherTrainRequest = CyviRel.ServerBackends.Matcher.Grpc.TrainRequest;
using MatcherMatchRequest = CyviRel.ServerBackends.Matcher.Grpc.MatchRequest;
using MatcherMatchReply = CyviRel.ServerBackends.Matcher.Grpc.MatchReply;

namespace CyviRel.ServerBackends.MatcherClient
{
    public interface IMatcherService
    {
        Task TrainAsync(TrainingData td, CancellationToken cancellationToken);
        Task TrainAsync(MatcherTrainRequest request, CancellationToken cancellationToken);
        Task<List<Match>> MatchAsync(string fileName, string text, bool analyzeFilename, CancellationToken cancellationToken);
        Task<MatcherMatchReply> MatchAsync(MatcherMatchRequest request, CancellationToken cancellationToken);
    }
}
