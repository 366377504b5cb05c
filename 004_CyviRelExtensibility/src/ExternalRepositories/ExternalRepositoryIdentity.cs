/*
 * Identity of an external repository: it is valid only when its Id is non-empty, and it equals any
 * other ExternalRepositoryIdentity, subclasses included, whose Id string matches.
 */
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Identity of an external repository.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	[System.Serializable]
	public class ExternalRepositoryIdentity : Identity
	{
		public ExternalRepositoryIdentity(string id)
			: base(id)
		{
		}

		public override bool IsValid()
		{
			return false == string.IsNullOrEmpty(this.Id);
		}

		public override bool Equals(object obj)
		{
			var rhs = obj as ExternalRepositoryIdentity;

			if (null == rhs)
			{
				return false;
			}

			return rhs.Id == this.Id;
		}

		public override int GetHashCode()
		{
			// Hashes the Id alone, so two instances that Equals treats as equal always get the
			// same hash code.
			return this.Id.GetHashCode();
		}
	}
}
