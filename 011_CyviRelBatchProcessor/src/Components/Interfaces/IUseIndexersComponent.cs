using System.Collections.Generic;
using CyviRel.Extensibility.ObjectIndexer;

namespace CyviRel.BatchProcessor.Components.Interfaces
{
	/// <summary>
	/// Marker interface for a BatchProcessorComponent that uses indexers
	/// </summary>
	public interface IUseIndexersComponent
	{
		/// <summary>
		/// Indexers this component uses for object retrieval.
		/// </summary>
		List<IObjectIndexer> Indexers { get; }
	}
}
