/*
 * Extends the classifier service contract with batch training, status lookup and deletion of
 * models keyed by a language and a property id. Training data comes from zip archives or from a
 * sequence of file samples. Training and status calls both return a ModelStatus.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.ServerBackends.Common;
using static CyviRel.ServerBackends.ClassifierClient.TrainRequest.Types;

namespace CyviRel.ServerBackends.ClassifierClient
{
    /// <summary>
    /// Trainable classifier.
    /// </summary>
    public interface ITrainableClassifierService : IClassifierService
    {
        //
        // BATCH MODE
        //

        Task<ModelStatus> TrainBatchAsync(
            string trainZipFilename,
            string controlZipFilename,
            string modelLanguage,
            string propertyId,
            double fMeasureThreshold = 0);

        /// <summary>
        /// Same as the overload above but cancellable; it has no default, so callers must pass a
        /// threshold.
        /// </summary>
        Task<ModelStatus> TrainBatchAsync(
            string trainZipFilename,
            string controlZipFilename,
            string modelLanguage,
            string propertyId,
            double fMeasureThreshold,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes a single archive instead of separate training and control archives.
        /// </summary>
        Task<ModelStatus> TrainBatchAsync(
            string zipFilename,
            string modelLanguage,
            string propertyId,
            double fMeasureThreshold,
            CancellationToken cancellationToken);


        /// <summary>
        /// Samples arrive as a sequence instead of zip paths, and TrainReply values are reported
        /// through the progress callback.
        /// </summary>
        Task<ModelStatus> TrainBatchAsync(            
            string modelLanguage,
            string propertyId,
            double fMeasureThreshold,
            IEnumerable<FileSample> fileSamples,
            CancellationToken cancellationToken,
            IProgress<TrainReply> statusUpdates);
        
        Task<ModelStatus> GetStatusAsync(string modelLanguage, string propertyId);
        Task<ModelStatus> GetStatusAsync(string modelLanguage, string propertyId, CancellationToken cancellationToken);

        /// <summary>
        /// Keyed by property id alone, with no language argument.
        /// </summary>
        Task<bool> DeleteModelsAsync(string propertyId);
        Task<bool> DeleteModelsAsync(string propertyId, CancellationToken cancellationToken);

    }
}
