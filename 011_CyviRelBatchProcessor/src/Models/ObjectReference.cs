using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
using static CyviRel.BatchProcessor.Helpers.JsonStateHelpers;

namespace CyviRel.BatchProcessor.Models
{
	[Serializable]
	[DataContract]
	public class EmDeeFive
	{
		[DataMember(Name = "l")]
		public long Low { get; set; } = -1;

		[DataMember(Name = "h")]
		public long High { get; set; } = -1;

		public EmDeeFive() { }

		public EmDeeFive(long low, long high)
		{
			this.Low = low;
			this.High = high;
		}

		public override string ToString()
		{
			// Both halves at -1 is the default state, meaning no hash was computed.
			if (Low == -1 && High == -1)
			{
				return "UNAVAILABLE";
			}
			return Helpers.HashUtilities.ConvertToHash(Low, High);
		}

		/// <summary>
		/// Equal Low and High give equal strings, so this stays consistent with Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return this.ToString().GetHashCode();
		}

		public override bool Equals(object obj)
		{
			var other = obj as EmDeeFive;
			return other != null && other.Low == this.Low && other.High == this.High;
		}
	}

	/// <summary>
	/// Light weight object id representation that has both managed and extrernal repository id info
	/// Specify the object using an ID within the repository, or an identifier within an external repository.
	/// </summary>
	[Serializable]
	[DataContract]
	public class ObjectReference
	{
		/// <summary>
		/// The name of the external repository (if this ID references an object external to this repository)
		/// </summary>
		[DataMember(Name = "e")]
		public string ExternalRepositoryName { get; set; }

		/// <summary>
		/// The ID of the external object (if this ID references an object external to this repository)
		/// </summary>
		[DataMember(Name = "x")]
		public string ExternalRepositoryObjectId { get; set; }

		[DataMember(Name = "m")]
		public bool IsManaged { get; set; }

		[DataMember(Name = "d")]
		public EmDeeFive EmDeeFive { get; set; }

		[DataMember(Name = "t")]
		public int Type { get; set; } = -1;

		[DataMember(Name = "i")]
		public int Id { get; set; } = -1;

		public ObjectReference() { }
		/// <summary>
		/// A null objID leaves Type and Id at -1 and EmDeeFive null, which IsValid reports as
		/// invalid.
		/// </summary>
		public ObjectReference(ObjID objID)
		{
			if (objID != null)
			{
				this.Type = objID.Type;
				this.Id = objID.ID;
				this.IsManaged = objID.IsManaged();
				this.ExternalRepositoryName = objID.ExternalRepositoryName;
				this.ExternalRepositoryObjectId = objID.ExternalRepositoryObjectID;
				this.EmDeeFive = new EmDeeFive();
			}
		}

		public ObjectReference(ObjID objID, EmDeeFive md5)
		{
			if (objID != null)
			{
				this.Type = objID.Type;
				this.Id = objID.ID;
				this.IsManaged = objID.IsManaged();
				this.ExternalRepositoryName = objID.ExternalRepositoryName;
				this.ExternalRepositoryObjectId = objID.ExternalRepositoryObjectID;
				this.EmDeeFive = md5;
			}
		}

		public ObjectReference(ObjID objID, bool isManaged)
		{
			if (objID != null)
			{
				this.Type = objID.Type;
				this.Id = objID.ID;
				this.IsManaged = isManaged;
				this.ExternalRepositoryName = objID.ExternalRepositoryName;
				this.ExternalRepositoryObjectId = objID.ExternalRepositoryObjectID;
				this.EmDeeFive = new EmDeeFive();
			}
		}

		public override int GetHashCode()
		{

			// Invalid references fall back to reference-based hashing, while Equals still compares
			// their ToString output, which for invalid instances is the type name, so two invalid
			// references compare equal but usually hash differently.
			if (ToObjId() != null)
			{
				// Null characters are replaced before hashing the JSON text.
				return (ToObjId()?.ToJSON()?.Replace('\0', ' ') + IsManaged.ToString()).GetHashCode();
			}

			return base.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (obj != null)
			{
				var objReference = obj as ObjectReference;
				// Equality goes through ToString, so managed references compare by Type and Id
				// only, and external ones by repository name and object id; the hash, EmDeeFive
				// and IsManaged on the same id do not take part.
				return objReference != null
				   && objReference.ToString() == this.ToString();
			}

			return base.Equals(obj);
		}

		public ObjID ToObjId()
		{
			if (IsValid())
			{
				var toRet = new ObjIDClass();

				// An Id of 0 is valid but takes the external branch, so the result carries only
				// external repository fields.
				if (Id > 0)
				{
					toRet.ID = Id;
					toRet.Type = Type;
				}
				else
				{
					toRet.ExternalRepositoryObjectID = ExternalRepositoryObjectId;
					toRet.ExternalRepositoryName = ExternalRepositoryName;
				}

				return toRet;
			}
			return null;
		}

		public override string ToString()
		{
			if (IsValid())
			{
				if (IsManaged)
				{
					return string.Format("[Type: {0}, ID: {1}]", this.Type, this.Id);
				}
				return "[External Repo Name: " + this.ExternalRepositoryName + ", External Repo ID: " + this.ExternalRepositoryObjectId + "]";
			}
			return base.ToString();
		}

		public bool IsValid()
		{
			// Valid when both Id and Type are non-negative, or when an external object id is set
			// and the repository name is empty.
			return (this.Id >= 0 && this.Type >= 0) || (!string.IsNullOrEmpty(this.ExternalRepositoryObjectId) && string.IsNullOrEmpty(this.ExternalRepositoryName));
		}

		public string ToJsonMinimal()
		{
			//Uses NewtonSoft, in case the API no longer has a 200 Character limit for JSON Data, as it doesn't use Nullvalues
			return JsonConvert.SerializeObject(this, Helpers.JsonStateHelpers.JsonSerializerSettings);
		}

		public static ObjectReference FromJsonMinimal(string json)
		{
			//Uses NewtonSoft, in case the API no longer has a 200 Character limit for JSON Data, as it doesn't use Nullvalues
			return JsonConvert.DeserializeObject<ObjectReference>(json, Helpers.JsonStateHelpers.JsonSerializerSettings);
		}
	}
}
