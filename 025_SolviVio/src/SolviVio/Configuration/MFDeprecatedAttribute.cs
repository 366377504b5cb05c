using System.Runtime.Serialization;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Marks a metadata element as deprecated.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property)
    ]
    [System.Serializable()]
    [DataContract()]
    public class MFDeprecatedAttribute
    : System.Attribute
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public MFDeprecatedAttribute()
        {
            // Message and Replacement start as empty strings rather than null. Code that reads
            // them therefore needs no null check, unless a caller sets null.
            this.Message = "";
            this.IsError = false;
            this.Replacement = "";
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="isError"></param>
        public MFDeprecatedAttribute(bool isError)
        {
            this.Message = "";
            this.IsError = isError;
            this.Replacement = "";
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Message to show.</param>
        /// <param name="isError">True if the deprecation is an error.</param>
        public MFDeprecatedAttribute(string message, bool isError)
        {
            // A null message is stored as given; only the other constructors force an empty
            // string.
            this.Message = message;
            this.IsError = isError;
            this.Replacement = "";
        }

        /// <summary>
        /// Whether the attribute is an error (instead of a warning).
        /// </summary>
        [DataMember()]
        public bool IsError { get; set; } = false;

        /// <summary>
        /// Message that appears in VaultConfigurationTool when this element is encountered.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Message { get; set; } = "";

        /// <summary>
        /// Message string resource ID for the message.
        /// </summary>
        /// <remarks>If defined, used in <see cref="Message"/> instead.</remarks>
        [DataMember(EmitDefaultValue = false)]
        public string MessageResourceId { get; set; }

        /// <summary>
        /// Name of the element that replaces this element.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Replacement { get; set; } = "";
    }
}
