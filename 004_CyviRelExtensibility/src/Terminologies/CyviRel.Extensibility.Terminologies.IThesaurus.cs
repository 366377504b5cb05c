namespace CyviRel.Extensibility.Terminologies
{
	using System.Collections.Generic;

	/// <summary>
	/// Represents a thesaurus for control vocabularies.
	/// </summary>
	/// <remarks>
	/// For more information of thesauri, see http://en.wikipedia.org/wiki/Thesaurus_(information_retrieval)
	/// </remarks>
	public interface IThesaurus
	{
		/// <summary>
		/// The qualified name of the thesaurus (e.g. "country_en").
		/// </summary>
		string QualifiedName { get; }

		/// <summary>
		/// The human-readable name of the thesaurus (e.g. "Country (EN)").
		/// </summary>
		string DisplayName { get; }
	
		/// <summary>
		/// The (more verbose) description of the thesaurus.
		/// </summary>
		string Description { get; }

		/// <summary>
		/// Returns any root terms on the thesaurus.
		/// </summary>
		IEnumerable<Term> RootTerms { get; }

		/// <summary>
		/// Returns any synonym terms (i.e. related terms) for the given term.
		/// </summary>
		/// <param name="baseTerm">The base term (i.e. its qualified name) to lookup synonym terms for.</param>
		/// <returns>Any synonym terms (empty list if the terms are not found).</returns>
		IEnumerable<Term> GetSynonymTerms(string baseTerm);

		/// <summary>
		/// Returns any sub terms (aka terms "below" in the hierarchy, more specific) for the given term.
		/// </summary>
		/// <param name="baseTerm">The base term (i.e. its qualified name) to lookup sub terms for.</param>
		/// <returns>Any sub terms (empty list if the terms are not found).</returns>
		IEnumerable<Term> GetSubTerms(string baseTerm);

		/// <summary>
		/// Returns any super terms (aka terms "above" in the hierarchy, more generic) for the given term.
		/// </summary>
		/// <param name="baseTerm">The base term (i.e. its qualified name) to lookup super terms for.</param>
		/// <returns>Any super terms (empty list if the terms are not found).</returns>
		IEnumerable<Term> GetSuperTerms(string baseTerm);
		
		/// <summary>
		/// Returns any instance terms (= object versions) for the given term ("class template").
		/// </summary>
		/// <param name="baseTerm">The base term (i.e. its qualified name) to lookup instance terms for.</param>
		/// <returns>Any instance terms (empty list if the terms are not found).</returns>
		IEnumerable<Term> GetInstanceTerms(string baseTerm);

		/// <summary>
		/// Returns any type terms (= object types) for the given term ("class template").
		/// </summary>
		/// <param name="baseTerm">The base term (i.e. its qualified name) to lookup type terms for.</param>
		/// <returns>Any type terms (empty list if the terms are not found).</returns>
		IEnumerable<Term> GetTypeTerms(string baseTerm);
		
		/// <summary>
		/// Returns any attribute terms (= properties) for the given term ("class template").
		/// </summary>
		/// <param name="baseTerm">The base term (i.e. its qualified name) to lookup attribute terms for.</param>
		/// <returns>Any attribute terms (empty list if the terms are not found).</returns>
		IEnumerable<Term> GetAttributeTerms(string baseTerm);
    }
}
