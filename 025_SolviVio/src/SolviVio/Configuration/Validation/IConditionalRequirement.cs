namespace SolviVio.Configuration.Validation
{
    /// <summary>
    /// Provides information on conditional requirements required for the validation context.
    /// </summary>
    public interface IConditionalRequirement
    {
        /// <summary>
        /// An explanatory text about the conditional requirement provided by the provider.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// A command described in the JsPath format. The command's execution should return true if the property is required.
        /// </summary>
        string JsPath { get; }

        /// <summary>
        /// Describes if the property is required or not.
        /// </summary>
        /// <param name="conf"> The whole configuration instance.</param>
        bool IsRequired(object conf);
    }
}
