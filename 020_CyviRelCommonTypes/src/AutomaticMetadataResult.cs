/*
 * Result contract for an automatic metadata request; the suggestion collection starts empty, so a
 * result with no suggestions still has a non-null collection.
 */
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("CMF_AutomaticMetadataResult")]
	public class AutomaticMetadataResult
	{
		[DataMember]
		public PropertyValueSuggestionCollection PropertyValueSuggestions { get; set; } = new PropertyValueSuggestionCollection();
	}
}
