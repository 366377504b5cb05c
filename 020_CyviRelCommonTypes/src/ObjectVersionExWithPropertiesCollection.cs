/*
 * Plain list of object versions with properties; the list constructor wraps the given list rather
 * than copying it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CyviRel.Common.Types
{
	public class ObjectVersionExWithPropertiesCollection : Collection<ObjectVersionExWithProperties>
	{
		public ObjectVersionExWithPropertiesCollection()
		{
		}

		public ObjectVersionExWithPropertiesCollection(IList<ObjectVersionExWithProperties> source)
			: base(source)
		{
		}
	}
}
