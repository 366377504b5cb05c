namespace SolviVio.Configuration
{
    /// <summary>
    /// An extension over <see cref="JsonConfEditorAttribute" /> that allows defining attribute properties that only exist on certain Admin versions.
    /// </summary>
    /// <seealso cref="JsonConfEditorAttribute" />
    public class ExtendedJsonConfEditorAttribute : JsonConfEditorAttribute
    {
        /// <summary>
        /// The type editor to use for unknown attributes.
        /// </summary>
        public string FallbackTypeEditor { get; set; } = "unknown";

        /// <summary>
        /// Help text to show if the attribute causes the value editor type to be unknown.
        /// </summary>
        public string FallbackHelptext { get; set; } = "Please upgrade M-Files Admin to edit this value.";
    }
}
