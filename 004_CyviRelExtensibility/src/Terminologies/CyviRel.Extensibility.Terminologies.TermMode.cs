namespace CyviRel.Extensibility.Terminologies
{
	/// <summary>
	/// How a term is connected to the vault.
	/// </summary>
	public enum TermMode
	{ 
		/// <summary>
		/// Term is not mapped to the vault.
		/// </summary>
		NotMapped = 0,
		/// <summary>
		/// Term is mapped with a specific property value.
		/// </summary>
		SpecificPropertyMode = 1,
		/// <summary>
		/// Term is mapped with any property value.
		/// </summary>
		AnyPropertyMode = 2
	}
}
