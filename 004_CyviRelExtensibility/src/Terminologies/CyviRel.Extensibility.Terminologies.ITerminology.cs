namespace CyviRel.Extensibility.Terminologies
{
	/// <summary>
	/// A terminology used to map from the vault's concepts to a different language and vice versa.
	/// </summary>
	/// <remarks>
	/// Current implementations use ProSKOS ontologies and/or thesauri to provide this mapping "database".
	/// </remarks>
	public interface ITerminology
	{
		/// <summary>
		/// The thesaurus that is defined by this terminology.
		/// </summary>
		IThesaurus Thesaurus { get; }         
    }
}
