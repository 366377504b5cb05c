using System.Runtime.Serialization;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Configuration validator findings.
    /// </summary>
    [System.Serializable]
    [DataContract]
    public class ValidationFinding
    {
        /// <summary>
        /// The source of the finding, e.g. module ID
        /// </summary>
        [DataMember(Order = 1, Name = "source", IsRequired = true)]
        public string Source { get; protected set; }
        /// <summary>
        /// The reference to the finding, e.g. the member name
        /// </summary>
        [DataMember(Order = 2, Name = "reference", IsRequired = true)]
        public string Reference { get; protected set; }
        /// <summary>
        /// The type of the finding.
        /// </summary>
        [DataMember(Order = 3, Name = "type", IsRequired = true)]
        public ValidationFindingType Type { get; protected set; }
        /// <summary>
        /// The category for the finding.
        /// </summary>
        /// <remarks>This is typically the simple name of the validating classs.</remarks>
        [DataMember(Order = 4, Name = "category", IsRequired = true)]
        public string Category { get; protected set; }
        /// <summary>
        /// The textual description for the finding.
        /// </summary>
        [DataMember(Order = 5, Name = "description", IsRequired = true)]
        public string Description { get; protected set; }
        /// <summary>
        /// Data for the finding.
        /// </summary>
        [DataMember(Order = 6, Name = "data", IsRequired = false)]
        public object Data { get; protected set; }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type of the finding.</param>
        /// <param name="reference">Reference to the finding, e.g. member name.</param>
        /// <param name="description">Textual description for the finding.</param>
        public ValidationFinding(ValidationFindingType type, string reference, string description)
        {
            // This shorter form has no source, category or data. Source and Category become empty
            // strings and Data stays null.
            this.Type = type;
            this.Source = string.Empty;
            this.Reference = reference;
            this.Category = string.Empty;
            this.Description = description;
            this.Data = null;
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Type of the finding.</param>
        /// <param name="source">The source of the finding.</param>
        /// <param name="reference">Reference to the finding, e.g. member name.</param>
        /// <param name="category">Category of the finding, typically the simple name of the validating class.</param>
        /// <param name="description">Textual description for the finding.</param>
        /// <param name="data">Possible data for the finding.</param>
        [Newtonsoft.Json.JsonConstructor]
        public ValidationFinding(ValidationFindingType type, string source, string reference, string category, string description, object data = null)
        {
            // Json.NET rebuilds findings through this constructor because the setters are
            // protected. Its parameter names must keep matching the property names so
            // deserialization fills every field.
            this.Type = type;
            this.Source = source;
            this.Reference = reference;
            this.Category = category;
            this.Description = description;
            this.Data = data;
        }

        /// <summary>
        /// Creates a finding from an exception.
        /// </summary>
        /// <param name="ex">Exception to create the finding from.</param>
        /// <param name="reference">Possible reference to create the finding from.</param>
        /// <returns></returns>
        public static ValidationFinding FromException(System.Exception ex, string reference = "Configuration")
        {
            // Flattens the messages and stack traces into one text, inner exceptions included, so
            // the cause survives serialization.
            string description = ex.FlattenMessagesAndStacks();
            // Builds the finding with the short constructor, so Source and Category are empty.
            return new ValidationFinding(ValidationFindingType.Exception, reference, description);
        }
    }
}
