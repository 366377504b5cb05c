using CyviRel.ServerBackends.MetadataPredictor.Grpc;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Configuration
{
    /// <summary>
    /// Defines operator used when validating model.
    /// </summary>
    public enum ModelValidationOperation
    {
        /// <summary>
        /// Compares equal.
        /// </summary>
        Equal,
        /// <summary>
        /// Compares less than.
        /// </summary>
        LessThan,
        /// <summary>
        /// Compares less than or equal.
        /// </summary>
        LessThanOrEqual,
        /// <summary>
        /// Compares greater than.
        /// </summary>
        GreaterThan,
        /// <summary>
        /// Compares greater than or equal.
        /// </summary>
        GreaterThanOrEqual
    }

}
