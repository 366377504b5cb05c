/*
 * Native-mapped list of object IDs; the list constructor wraps the given list rather than copying
 * it.
 */
using CyviRel.Common.Types.Attributes;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CyviRel.Common.Types
{
	[NativeType("CMF_ObjIDArray", ArrayItemsName = "ObjIDs")]
	public class ObjIDCollection : Collection<ObjID>
	{
		public ObjIDCollection()
		{
		}

		public ObjIDCollection(IList<ObjID> objids)
			: base(objids)
		{
		}
	}
}
