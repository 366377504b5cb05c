using System.Collections.ObjectModel;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// Provides a list of files that belong to an object version.
	/// </summary>
	[NativeType("CMF_FileArray", ArrayItemsName = "Files")]
	public class ObjectFileCollection
		: Collection<ObjectFile>
	{
	}
}
