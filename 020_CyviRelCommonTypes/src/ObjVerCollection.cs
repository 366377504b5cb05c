/*
 * Native-mapped list of object versions; its list constructor wraps the passed list, so changes
 * show through both.
 */
using CyviRel.Common.Types.Attributes;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CyviRel.Common.Types
{
	[NativeType("CMF_ObjVerArray", ArrayItemsName = "ObjVers")]
	public class ObjVerCollection : Collection<ObjVer>
	{
		public ObjVerCollection()
		{
		}

		public ObjVerCollection(IList<ObjVer> objects)
			: base(objects)
		{
		}
	}
}
