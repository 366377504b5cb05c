namespace CyviRel.ServerBackends.MetadataPredictor.Client
{
    /// <summary>
    /// Defines model validation status type.
    /// </summary>
    public enum ValidationStatusType
    {
        /// <summary>
        /// Model has not been validated.
        /// </summary>
        NotValidated = 0,
        /// <summary>
        /// Model is valid.
        /// </summary>
        Valid = 100,
        /// <summary>
        /// Not enough data for validation - the model cannot be evaluated.
        /// </summary>
        NotEnoughDataForValidation = 400,
        /// <summary>
        /// The model is too specific - the number of positive and negative samples differ significantly.
        /// </summary>
        TooSpecific = 401,
        /// <summary>
        /// The model is too generic - apart from one outcome, there are not enough samples to train a model.
        /// </summary>
        TooGeneric = 402,
        /// <summary>
        /// Expressions not properly defined.
        /// </summary>
        InvalidSyntax = 500,
        /// <summary>
        /// Model does not contain a value group.
        /// </summary>
        MissingValueGroup = 501
    }
}
