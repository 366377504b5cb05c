using System.Collections.Generic;

namespace CyviRel.Extensibility.IntelligenceServices
{
	/// <summary>
	/// The metadata suggestion declarations a metadata analysis maps its values to.
	/// </summary>
	public interface IMetadataAnalysisValueMappings
	{
		IEnumerable<MetadataSuggestionDeclaration> MetadataSuggestionMappings { get; }
	}
}
