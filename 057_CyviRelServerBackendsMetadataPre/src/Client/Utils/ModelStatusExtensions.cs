using CyviRel.ServerBackends.MetadataPredictor.Client.Model;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Utils
{
    /// <summary>
    /// Provides methods for extending the <see cref="Model.ModelStatus"/> class. 
    /// </summary>
    public static class ModelStatusExtensions
    {
        /// <summary>
        /// Returns the model status's model identifier.
        /// </summary>
        /// <param name="modelStatus">The model status.</param>
        /// <returns>Model identifier.</returns>
        public static ModelIdentifier GetAsModelIdentifier(this ModelStatus modelStatus) =>
            new ModelIdentifier(
                modelStatus.LanguageId,
                modelStatus.PropertyId,
                modelStatus.ClassId,
                modelStatus.ClassPropertyId);
    }
}
