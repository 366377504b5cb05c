using System.Collections.Generic;
using System.Threading.Tasks;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client.Configuration;

namespace CyviRel.ServerBackends.MetadataPredictor.Client
{
    /// <summary>
    /// Metadata Predictor indexing service.
    /// </summary>
    public interface IMetadataPredictorIndexerService
    {
        /// <summary>
        /// Index an object.
        /// </summary>
        /// <typeparam name="TPropertyValue">Property value type.</typeparam>
        /// <typeparam name="TObjectFile">Object file type.</typeparam>
        /// <param name="vaultObject">Vault object to index.</param>
        /// <returns>A <see cref="Task"/> representing the operation.</returns>
        Task IndexAsync<TPropertyValue, TObjectFile>(IVaultObject<TPropertyValue, TObjectFile> vaultObject)
            where TPropertyValue : IPropertyValue, new()
            where TObjectFile : IObjectFile, new();

        /// <summary>
        /// Re-index the training data based on the current configuration.
        /// </summary>
        /// <param name="properties">Properties and their configurations to reindex.</param>
        /// <returns>A <see cref="Task"/> representing the operation.</returns>
        Task ReindexAsync(IEnumerable<TrainingPropertyConfiguration> properties);
    }
}
