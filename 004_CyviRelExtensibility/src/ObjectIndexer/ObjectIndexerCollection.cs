using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyviRel.Extensibility.ObjectIndexer
{
	/// <summary>
	/// A collection of object indexers.
	/// </summary>
	[Serializable]
	public class ObjectIndexerCollection
		: Collection<IObjectIndexer>
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public ObjectIndexerCollection()
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="source">Source collection.</param>
		public ObjectIndexerCollection( IEnumerable<IObjectIndexer> source )
			: base( source.ToList() )
		{
		}
	}
}
