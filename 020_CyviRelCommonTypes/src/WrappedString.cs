namespace CyviRel.Common.Types
{
    using CyviRel.Common.Types.Attributes;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Used to wrap a string in a complex type.
    /// </summary>
    [NativeType("CMF_String")]
    public class WrappedString
    {
        /// <summary>
        /// Gets or sets the value of the string.
        /// </summary>
        [NativeMember(Name="String")]
        public string Value { get; set; }

        [SuppressMessage(
            "Microsoft.Usage",
            "CA2225:OperatorOverloadsHaveNamedAlternates",
            Justification = "Support code generation and easy assignment to string type.")]
        /// <summary>
        /// Casts this as a <see cref="string"/>.
        /// </summary>
        /// <param name="wrappedString">The WrappedString to convert to <see cref="string"/></param>
        public static implicit operator string(WrappedString wrappedString)
        {
            // A null WrappedString throws NullReferenceException on conversion instead of
            // producing a null string.
            return wrappedString.Value;
        }

        /// <summary>
        /// Creates an empty wrapped string instance.
        /// </summary>
        public WrappedString()
        { }

        /// <summary>
        /// Creates a wrapped string instance from a <see cref="string"/>.
        /// </summary>
        /// <param name="s">String to wrap.</param>
        public WrappedString(string s)
        {
            // Null is accepted and stored as it is.
            Value = s;
        }

    }
}
