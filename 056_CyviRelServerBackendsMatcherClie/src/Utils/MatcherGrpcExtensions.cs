/*
 * Converts matcher data between gRPC messages and the client's managed types. Train requests go to
 * managed form: the request, its configuration and its term map become TrainingData. Match results
 * go both ways: a list of matches becomes a gRPC reply, and reply matches convert back. Every
 * method only copies values into new objects and shares no state. Some results keep references to,
 * or lazily read, their source message.
 */
using Google.Protobuf.Collections;
using CyviRel.ServerBackends.Matcher.Grpc;
using System;
using System.Collections.Generic;
using System.Linq;
using MatcherTrainRequest = CyviRel.ServerBackends.Matcher.Grpc.TrainRequest;
using MatcherMatchRequest = CyviRel.ServerBackends.Matcher.Grpc.MatchRequest;
using MatcherMatchReply = CyviRel.ServerBackends.Matcher.Grpc.MatchReply;

namespace CyviRel.ServerBackends.MatcherClient.Utils
{
    public static class MatcherGrpcExtensions
    {

        #region to managed

        public static TrainingData ToTrainingData(this MatcherTrainRequest request)
        {
            return new TrainingData
            {
                Configuration = ToConfiguration(request.Configuration),
                TermIdsByTerms = ToTermIdsByTerms(request.TermIdsByTerms),
                ValueListGUIDsByValueListIDs = request.ValueListGUIDsByValueListIDs
            };
        }

        public static Configuration ToConfiguration(this MatcherTrainRequest.Types.Configuration config)
        {
            return new Configuration
            {
                CharacterWhiteList = config.CharacterWhiteList.Select(c => c.ToCharArray().First()).ToList(),
                EnableCaseSensitiveMatch = config.EnableCaseSensitiveMatch,
                LeftBoundaryWhiteList = config.LeftBoundaryWhiteList.Select(c => c.ToCharArray().First()).ToList(),
                MinPatternLength = (ushort)config.MinPatternLength,
                RightBoundaryWhiteList = config.RightBoundaryWhiteList.Select(c => c.ToCharArray().First()).ToList()
            };
        }

        public static IDictionary<string, IEnumerable<TermId>> ToTermIdsByTerms(this MapField<string, MatcherTrainRequest.Types.TermIdList> gRpcTerms)
        {
            Dictionary<string, IEnumerable<TermId>> ret = new Dictionary<string, IEnumerable<TermId>>();
            foreach(var term in gRpcTerms)
            {
                // MapField keys are unique, so Add meets no duplicate key here. ToList builds each
                // TermId list at once, so the result no longer reads the gRPC message.
                ret.Add(term.Key, term.Value.TermIds.Select(t => new TermId
                {
                    ValueListId = t.ValueListId,
                    ValueListItemId = t.ValueListItemId
                }).ToList());
            }
            return ret;
        }
        #endregion

        #region To GRPC

        public static MatcherMatchReply ToMatchReply(this List<Match> matches)
        {
            MatcherMatchReply reply = new MatcherMatchReply();
            // The conversion runs while AddRange copies into the reply's repeated field. If
            // matches is null, Select throws ArgumentNullException.
            reply.Matches.AddRange(matches.Select(m => m.ToMatch()));
            return reply;
        }

        public static MatcherMatchReply.Types.Match ToMatch(this Match match)
        {
            var grpcMatch = new MatcherMatchReply.Types.Match
            {
                Index = match.Index,
                QualityOfMatch = match.QualityOfMatch,
                Term = match.Term,
            };
            // If a match has null Origins, Select throws ArgumentNullException.
            grpcMatch.Origins.AddRange(match.Origins.Select(m => new ServerBackends.Matcher.Grpc.TermId
            {
                ValueListId = m.ValueListId,
                ValueListItemId = m.ValueListItemId
            }));
            return grpcMatch;
        }

        public static Match ToMatch(this MatcherMatchReply.Types.Match match)
        {
            return new Match
            {
                Index = match.Index,
                QualityOfMatch = match.QualityOfMatch,
                Term = match.Term,
                Origins = match.Origins.Select(m => new CyviRel.ServerBackends.MatcherClient.TermId
                {
                    ValueListId = m.ValueListId,
                    ValueListItemId = m.ValueListItemId
                })
            };
            
        }

        public static IEnumerable<Match> ToMatches(this MatcherMatchReply matches)
        {
            // The sequence is lazy. Nothing converts until it is enumerated, and each pass creates
            // fresh Match instances.
            return matches.Matches.Select(m => m.ToMatch());
        }

        #endregion
    }
}
