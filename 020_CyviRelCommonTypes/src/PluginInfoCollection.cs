/*
 * List of plugin descriptions that serializes as a collection data contract and maps to a native
 * array.
 */
using CyviRel.Common.Types.Attributes;
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types
{
	[Serializable]
	[CollectionDataContract]
	[NativeType("CMF_PluginInfoArray", ArrayItemsName = "PluginInfos")]
	public class PluginInfoCollection
		: Collection<PluginInfo>
	{
	}
}
