/*
 * Internal contract for items that may carry a literal value, a SourceDefinition, or both, with
 * flags that tell which is present.
 */
using SolviVio.Configuration.Interfaces.Domain;

namespace SolviVio.Configuration.Domain
{
	internal interface IValueOrValueSource
	{
		bool HasSource{ get; }
		bool HasValue { get; }
        SourceDefinition Source { get; set; }
        object Value { get; set; }
	}
}
