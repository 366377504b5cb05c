/*
 * Pairs an external ID string with its status and gives the pair value equality, so two instances
 * with equal ID and status compare and hash alike.
 */
using CyviRel.Common.Types.Attributes;
using System;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types
{
	[Serializable]
	[DataContract]
	[ManagedOnlyType]
	public class ExtIdInfo
	{
		[DataMember]
		public ExtIdStatus ExtIDStatus { get; set; }

		[DataMember]
		[NativeMember(Name = "ExtID")]
		public string ExtId { get; set; }

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			var typedObj = obj as ExtIdInfo;
			if (null == typedObj)
				return false;
			if (ExtId != typedObj.ExtId)
				return false;
			if (ExtIDStatus != typedObj.ExtIDStatus)
				return false;
			return true;
		}

		public override int GetHashCode()
		{
			var hash = 17;
			unchecked
			{
				// A null ExtId contributes 0, so null IDs hash without throwing.
				hash = hash * 23 + (ExtId?.GetHashCode() ?? 0);
				hash = hash * 23 + ExtIDStatus.GetHashCode();
			}

			return hash;
		}
	}
}
