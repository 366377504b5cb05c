using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ServerBackends.ClassifierClient
{
    /// <summary>
    /// Classifies documents with the models of the classifier service; implemented over HTTP by
    /// <see cref="ClassifierClient"/> and over gRPC by <see cref="ClassifierGrpcClient"/>.
    /// </summary>
    public interface IClassifierService : IDisposable
    {
        /// <summary>
        /// Classifies the file at <paramref name="filename"/>.
        /// </summary>
        Task<MultinomialClassificationResult> ClassifyAsync(string filename, int timeLimit, string fileLanguage, CancellationToken cancellationToken);

        /// <summary>
        /// Classifies the text <paramref name="contents"/> of a file with the given name and extension.
        /// </summary>
        Task<MultinomialClassificationResult> ClassifyAsync(string filename, string extension, string contents, string fileLanguage, CancellationToken cancellationToken);

        /// <summary>
        /// Tells whether the service is up, with a message.
        /// </summary>
        Task<Tuple<bool, string>> HealthCheckAsync(CancellationToken cancellationToken);
    }
}
