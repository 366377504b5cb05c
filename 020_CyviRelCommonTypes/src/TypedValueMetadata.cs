using System;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// Typed-value introspective metadata.
	/// </summary>
	/// <remarks>Do not rename fields; they are used in live persisted data.
	/// It is used by the intelligent metadata layer, and this needs to remain backwards-compatible.</remarks>
	[Serializable]
	[DataContract]
	[NativeType("CMF_TypedValueMetadata")]
	public class TypedValueMetadata
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		public TypedValueMetadata()
		{
			PropertySetByType = PropertySetByType.Undefined;
			Reason = String.Empty;
			Confidence = 0m;
			// new Guid() is Guid.Empty, which the BatchId documentation defines as meaning no
			// batch.
			BatchId = new Guid();
		}

		/// <summary>
		/// Defines the type of document item that set the property.
		/// </summary>
		[DataMember(Name = "setBy")]
		[NativeMember(Prefix = "", Name = "setByType")]
		public PropertySetByType PropertySetByType { get; set; }

		/// <summary>
		/// Defines the reason for the value. Used to explain how the automatic metadata was added to the document. 
		/// Used by the intelligent metadata layer, and should not be renamed.
		/// </summary>
		[DataMember(Name = "reason")]
		[NativeMember(Name = "Reason")]
		public string Reason { get; set; }

		/// <summary>
		/// Defines our confidence about this property value.
		/// </summary>
		[DataMember(Name = "confidence")]
		[NativeMember(Name = "Confidence")]
		public decimal Confidence { get; set; }

		/// <summary>
		/// Defines a unique ID for the batch that was used to set this property, or an empty GUID if none.
		/// </summary>
		[DataMember(Name = "batchId")]
		[NativeMember(Name = "BatchId")]
		public Guid BatchId { get; set; }
	}
}
