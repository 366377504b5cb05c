/*
 * Defines serializable option and request types for an indexing and search service, each marked
 * with attributes that map it to a native structure and its members. IdolOptions holds connection
 * ports, size limits and batch sizes, and points to a nested IdolServerOptions. An IndexingRequest
 * combines an IndexName, IndexingRequestFlags, an optional IndexerPartition and a
 * LogicalTimestamp, and compares field by field with a caller-chosen rule for the timestamp.
 * IndexName builds default configuration names per data type and reads the data type back from a
 * name's suffix. ItemID identifies an item either by a numeric ID or by a repository connection
 * and an item ID within it.
 */
using CyviRel.Common.Types.Attributes;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("CMF_IDOLOptions")]
	public class IdolOptions
	{
		public IdolOptions() { }

		/// <summary>
		/// Copies every option from source. ObjectTypesSearchedSeparately and ServerOptions are
		/// reference types, so the copy shares those objects with source and changes made through
		/// one are seen by the other. These assignments run after the property initializers, so a
		/// null in source replaces the default instances.
		/// </summary>
		public IdolOptions(IdolOptions source)
		{
			IDOLVersion = source.IDOLVersion;
			PredefinedIndexName = source.PredefinedIndexName;
			IDOLServerHost = source.IDOLServerHost;
			IDOLServerIndexingPort = source.IDOLServerIndexingPort;
			IDOLServerACIPort = source.IDOLServerACIPort;
			DistributedACIPort = source.DistributedACIPort;
			DistributedACIPortForDAH = source.DistributedACIPortForDAH;
			DistributedACIPortForDIH = source.DistributedACIPortForDIH;
			DistributedIndexingPort = source.DistributedIndexingPort;
			EnableDRECompactDuringOptimizeVault = source.EnableDRECompactDuringOptimizeVault;
			CFSPort = source.CFSPort;
			ImportOriginalEncodingForANSI = source.ImportOriginalEncodingForANSI;
			UseLA = source.UseLA;
			MaxFieldLengthKB = source.MaxFieldLengthKB;
			SamplingFieldLengthKB = source.SamplingFieldLengthKB;
			MaxSubFileCount = source.MaxSubFileCount;
			MaxTotalSubFileLengthKB = source.MaxTotalSubFileLengthKB;
			MaxTotalFileDataLengthKB = source.MaxTotalFileDataLengthKB;
			DistributedIndexPropagationThreshold = source.DistributedIndexPropagationThreshold;
			ObjectTypesSearchedSeparately = source.ObjectTypesSearchedSeparately;
			ServerOptions = source.ServerOptions;
			UseCfs = source.UseCfs;
			MetadataIndexingBatchSize = source.MetadataIndexingBatchSize;
			FiledataIndexingBatchSize = source.FiledataIndexingBatchSize;
		}

		[DataMember]
		[NativeMember(FieldName = "eiv")]
		public IdolVersion IDOLVersion { get; set; }

		[DataMember]
		[NativeMember(Name = "PredefinedIndexName")]
		public string PredefinedIndexName { get; set; }
        
		[DataMember]
		[NativeMember(Name = "IDOLServerHost")]
		public string IDOLServerHost { get; set; }

		[DataMember]
		[NativeMember(Name = "IDOLServerIndexingPort")]
		public ushort IDOLServerIndexingPort { get; set; }

		[DataMember]
		[NativeMember(Name = "IDOLServerACIPort")]
		public ushort IDOLServerACIPort { get; set; }

		[DataMember]
		[NativeMember(Name = "DistributedACIPort")]
		public ushort DistributedACIPort { get; set; }

		[DataMember]
		[NativeMember(Name = "DistributedACIPortForDAH")]
		public ushort DistributedACIPortForDAH { get; set; }

		[DataMember]
		[NativeMember(Name = "DistributedACIPortForDIH")]
		public ushort DistributedACIPortForDIH { get; set; }

		[DataMember]
		[NativeMember(Name = "DistributedIndexingPort")]
		public ushort DistributedIndexingPort { get; set; }

		[DataMember]
		[NativeMember(Name = "EnableDRECompactDuringOptimizeVault")]		
		public bool? EnableDRECompactDuringOptimizeVault { get; set; }

		[DataMember]
		[NativeMember(Name = "CFSPort")]
		public ushort CFSPort { get; set; }

		[DataMember]
		[NativeMember(Name = "ImportOriginalEncodingForANSI")]
		public string ImportOriginalEncodingForANSI { get; set; }

		[DataMember]
		[NativeMember(Name = "UseLA")]
		public bool? UseLA { get; set; }

		[DataMember]
		[NativeMember(Name = "MaxFieldLengthKB")]
		public uint MaxFieldLengthKB { get; set; }

		[DataMember]
		[NativeMember(Name = "SamplingFieldLengthKB")]
		public uint SamplingFieldLengthKB { get; set; }

		[DataMember]
		[NativeMember(Name = "MaxSubFileCount")]
		public uint MaxSubFileCount { get; set; }

		[DataMember]
		[NativeMember(Name = "MaxTotalSubFileLengthKB")]
		public uint MaxTotalSubFileLengthKB { get; set; }

		[DataMember]
		[NativeMember(Name = "MaxTotalFileDataLengthKB")]
		public uint MaxTotalFileDataLengthKB { get; set; }

		[DataMember]
		[NativeMember(Name = "DistributedIndexPropagationThreshold")]
		public uint DistributedIndexPropagationThreshold { get; set; }

		[DataMember]
		[NativeMember(Name = "ObjectTypesSearchedSeparately")]
		public IntegerCollection ObjectTypesSearchedSeparately { get; set; } = new IntegerCollection();

		[DataMember]
		[NativeMember(Name = "IDOLServerOptions", IsPointer = true)]
		public IdolServerOptions ServerOptions { get; set; } = new IdolServerOptions();
		[DataMember]
		[NativeMember(Name = "UseCfs")]
		public bool UseCfs { get; set; } = true;
		[DataMember]
		[NativeMember(Name = "MetadataIndexingBatchSize")]
		public uint MetadataIndexingBatchSize { get; set; }
		[DataMember]
		[NativeMember(Name = "FiledataIndexingBatchSize")]
		public uint FiledataIndexingBatchSize { get; set; }
	}

	[DataContract]
	[NativeType("CMF_IDOLServerOptions")]
	public class IdolServerOptions
	{
		/// <summary>
		/// The serialized name differs from the property name, so both the camelCase contract name
		/// and the native Name must be kept when renaming.
		/// </summary>
		[DataMember(Name = "hyphenSeparators")]
		[NativeMember(Name = "HyphenSeparators", StringNullHanding = NullHandling.NotNullable)]
		public string pwszHyphenSeparators { get; set; }

		[DataMember(Name = "augmentSeparators")]
		[NativeMember(Name = "AugmentSeparators", StringNullHanding = NullHandling.NotNullable)]
		public string pwszAugmentSeparators { get; set;  }

		[DataMember(Name = "ignoreAclDeny")]
		[NativeMember(Name = "IgnoreAclDeny")]
		public bool? IgnoreAclDeny { get; set; }

		public IdolServerOptions() { }
	}

	[DataContract]
	[NativeType("CMF_IndexerPartitioningRule")]
	public class IndexerPartitioningRule
	{
		[DataMember]
		[NativeMember(FieldName = "eipm")]
		public IndexerPartitioningMode PartitioningMode { get; set; }

		[DataMember]
		public uint PartitionCount { get; set; }

		/// <summary>
		/// A partitioning rule that always returns a single partition.
		/// </summary>
		public static readonly IndexerPartitioningRule Single = new IndexerPartitioningRule()
		{
			PartitioningMode = IndexerPartitioningMode.Simple,
			PartitionCount = 1
		};

		/// <summary>
		/// Two rules are equal when mode and partition count match; Single therefore equals any
		/// rule with mode Simple and a count of 1.
		/// </summary>
		public override bool Equals(object otherAny)
		{
			if (ReferenceEquals(this, otherAny))
				return true;

			var other = otherAny as IndexerPartitioningRule;
			if (other == null)
				return false;

			if (!PartitioningMode.Equals(other.PartitioningMode))
				return false;
			if (!PartitionCount.Equals(other.PartitionCount))
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			return (this.PartitioningMode.GetHashCode() * 23) * this.PartitionCount.GetHashCode();
		}
	}

	[DataContract]
	[NativeType("CMF_IndexerPartition")]
	public class IndexerPartition
	{
		/// <summary>
		/// Defaults to a new rule so GetHashCode can call into it; setting this to null makes
		/// GetHashCode throw a NullReferenceException.
		/// </summary>
		[DataMember]
		public IndexerPartitioningRule PartitioningRule { get; set; } = new IndexerPartitioningRule();

		[DataMember]
		[NativeMember(Name = "PartitionID")]
		public uint PartitionId { get; set; }

		public override bool Equals(object otherAny)
		{
			if (ReferenceEquals(this, otherAny))
				return true;

			var other = otherAny as IndexerPartition;
			if (other == null)
				return false;

			if (!EqualityHelper.Equals(PartitioningRule, other.PartitioningRule))
				return false;
			if (!PartitionId.Equals(other.PartitionId))
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			return (this.PartitioningRule.GetHashCode() * 23) * this.PartitionId.GetHashCode();
		}
	}

	[DataContract]
	[NativeType("CMF_IndexingRequest")]
	public class IndexingRequest
	{
		public IndexingRequest() { }

		/// <summary>
		/// Creates a copy of an indexing request, with a possibly overridden last version.
		/// </summary>
		/// <param name="source">Source indexing request</param>
		/// <param name="lastVersionOverride">Last version for the new indexing request.</param>
		public IndexingRequest(IndexingRequest source, LogicalTimestamp lastVersionOverride)
		{
			// IndexName is copied into a new instance, but Partition and ControlFlags are assigned
			// by reference and so are shared with source. A null source.IndexName makes the
			// IndexName copy constructor throw.
			ControlFlags = source.ControlFlags;
			IndexName = new IndexName(source.IndexName);
			Partition = source.Partition;
			AuxiliaryIndexerId = source.AuxiliaryIndexerId;
			// The caller's timestamp is passed through the LogicalTimestamp constructor instead of
			// being stored as the given instance.
			LastVersion = new LogicalTimestamp(lastVersionOverride);
		}

		[NativeMember(FieldName = "irflags")]
		public IndexingRequestFlags ControlFlags { get; set; } = new IndexingRequestFlags();

		public IndexName IndexName { get; set; } = new IndexName();

		[NativeMember(Name = "PartitionCBN", IsPointer = true)]
		public IndexerPartition Partition { get; set; }

		[NativeMember(Type = "wchar_t*", Name = "AuxiliaryIndexerIdCBN")]
		public string AuxiliaryIndexerId { get; set; }

		public LogicalTimestamp LastVersion { get; set; } = new LogicalTimestamp();

		/// <summary>
		/// Returns a new request and leaves this one unchanged; the passed flags object is stored
		/// as given, so changing it later changes the new request too.
		/// </summary>
		public IndexingRequest OverrideControlFlags(IndexingRequestFlags flagsOverride)
		{
			var temp = new IndexingRequest(this, this.LastVersion);
			temp.ControlFlags = flagsOverride;

			return temp;
		}
		/// <summary>
		/// Uses the Default timestamp rule, so plain Equals and the two-argument overload agree
		/// when no rule is given.
		/// </summary>
		public override bool Equals(object otherAny)
		{
			return Equals(otherAny, LogicalTimestamp.TimestampComparison.Default);
		}

		/// <summary>
		/// Compares flags, index name, partition and last version in that order; AuxiliaryIndexerId
		/// takes no part in the comparison. Only LastVersion uses lastVersionRule.
		/// </summary>
		public bool Equals(object otherAny, LogicalTimestamp.TimestampComparison lastVersionRule)
		{
			if (ReferenceEquals(this, otherAny))
				return true;

			var other = otherAny as IndexingRequest;
			if (other == null)
				return false;

			if (!ControlFlags.Equals(other.ControlFlags))
				return false;

			if (!EqualityHelper.Equals(IndexName, other.IndexName))
				return false;

			if (!EqualityHelper.Equals(Partition, other.Partition))
				return false;

			if (!EqualityHelper.Equals(LastVersion, other.LastVersion, lastVersionRule))
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			// Each non-null part multiplies the running value by 23 and by its own hash; null
			// parts are skipped and leave the value unchanged.
			int hashCode = this.ControlFlags.GetHashCode();

			if (IndexName != null)
				hashCode = hashCode * 23 * IndexName.GetHashCode();

			if (this.Partition != null)
				hashCode = (hashCode * 23) * Partition.GetHashCode();

			if (LastVersion != null)
				hashCode = (hashCode * 23) * LastVersion.GetHashCode();

			return hashCode;
		}
	}

	/// <summary>
	/// Pairs an indexed data type with an optional external repository name.
	/// </summary>
	[NativeType("CMF_IndexInfo")]
	public class IndexInfo
	{
		[DataMember]
		[NativeMember(Name = "idt")]
		public IndexedDataType IndexedDataType { get; set; }

		[DataMember(IsRequired = false)]
		public string ExternalRepository { get; set; }
	}

	public class IndexInfoCollection : System.Collections.ObjectModel.Collection<IndexInfo> { }

	[DataContract]
	[NativeType("INDEXINGREQUESTFLAG", IsEnum = true)]
	public class IndexingRequestFlags
	{
		/// <summary>
		/// Shared static instances with exactly one flag set; their properties have public setters,
		/// so changing them affects every user.
		/// </summary>
		public static readonly IndexingRequestFlags OnlyModifications = new IndexingRequestFlags { AcceptModifications = true };
		public static readonly IndexingRequestFlags OnlyDestructions = new IndexingRequestFlags { AcceptDestructions = true };

		/// <summary>
		/// EmitDefaultValue = false omits a false flag from the serialized form. The native enum
		/// values 1 and 2 match the bits that GetHashCode adds.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("ACCEPT_MODIFICATIONS", 1)]
		public bool AcceptModifications { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[NativeEnumValue("ACCEPT_DESTRUCTIONS", 2)]
		public bool AcceptDestructions { get; set; }

		public override bool Equals(object otherAny)
		{
			if (ReferenceEquals(this, otherAny))
				return true;

			var other = otherAny as IndexingRequestFlags;
			if (other == null)
				return false;

			return (AcceptModifications == other.AcceptModifications &&
				AcceptDestructions == other.AcceptDestructions);
		}

		/// <summary>
		/// Builds the same bit value as the native enum: both flags set gives 1 + 2 = 3, and no
		/// flags give 0.
		/// </summary>
		public override int GetHashCode()
		{
			int retval = 0;
			if (AcceptModifications)
				retval += 1;
			if (AcceptDestructions)
				retval += 2;
			return retval;
		}
	}

	[DataContract]
	[NativeType("CMF_IndexName")]
	public class IndexName
	{
		[NativeMember(Type = "wchar_t*")]
		public string ConfigurationName { get; set; }

		[NativeMember(Type = "wchar_t*", Name = "RepositoryConnectionCBN")]
		public string RepositoryConnectionId { get; set; }

		[NativeMember(FieldName = "indexconfigurationtype")]
		public IndexConfigurationType IndexConfigurationType { get; set; }

		public const string AuxiliaryConfigurationName = "AUXILIARY_5A4C6E9F-A217-4EB9-A358-C67ED54A1507";

		/// <summary>
		/// Creates a Legacy name whose configuration is the fixed auxiliary constant, tied to the
		/// given repository connection.
		/// </summary>
		public static IndexName CreateAuxiliary(string repositoryConnection)
		{
			return new IndexName()
			{
				ConfigurationName = AuxiliaryConfigurationName,
				RepositoryConnectionId = repositoryConnection,
				IndexConfigurationType = IndexConfigurationType.Legacy
			};
		}

		public IndexName() { }

		public IndexName(IndexName other)
		{
			ConfigurationName = other.ConfigurationName;
			RepositoryConnectionId = other.RepositoryConnectionId;
			IndexConfigurationType = other.IndexConfigurationType;
		}

		/// <summary>
		/// Returns a copy of the index name with given configuration instead of default configuration, if
		/// configuration name is not defined. Otherwise returns the index name instance.
		/// </summary>
		public IndexName WithConfiguration(IndexedDataType dataType)
		{
			// An existing configuration name, even one set on a Shared name, is kept and this same
			// instance is returned, so later changes to the result also change this name.
			if (!string.IsNullOrEmpty(ConfigurationName))
				return this;

			if (IndexConfigurationType == IndexConfigurationType.Shared)
				throw new System.InvalidOperationException("Legacy index configuration is excepted.");

			// Throws ArgumentException for data types other than Metadata, Filedata and Combined.
			// For repository id "Repo" and Metadata, the result is "Repo_" followed by the
			// Metadata default name.
			var configurationName = GetDefaultConfigurationName(dataType);
			var confName = string.IsNullOrEmpty(RepositoryConnectionId)
				? configurationName
				: $"{RepositoryConnectionId}_{configurationName}";

			return new IndexName()
			{
				ConfigurationName = confName,
				RepositoryConnectionId = RepositoryConnectionId,
				IndexConfigurationType = IndexConfigurationType.Legacy
			};
		}

		/// <summary>
		/// Matches the suffixes that GetDefaultConfigurationName produces, so names built by
		/// WithConfiguration, with or without a repository prefix, map back to their data type.
		/// ConfigurationName must not be null, or EndsWith throws a NullReferenceException.
		/// </summary>
		public IndexedDataType GetIndexDataType()
		{
			if (ConfigurationName.EndsWith("M_DF8E37B7-D3CD-47bf-9464-FDF2DFF36DA3"))
				return IndexedDataType.Metadata;
			else if (ConfigurationName.EndsWith("F_61061386-E847-4cd5-9E0B-C08D391755AD"))
				return IndexedDataType.Filedata;
			else if (ConfigurationName.EndsWith("C_B91D75EF-A924-4583-A7BA-2A8F3C5614C3"))
				return IndexedDataType.Combined;
			else
				return IndexedDataType.Unspecified;
		}

		/// <summary>
		/// Legacy names are returned as stored, because WithConfiguration already puts the
		/// repository id into such names. For other types, repository "R" and configuration "Cfg"
		/// give "R_Cfg", and an empty repository gives "Cfg".
		/// </summary>
		public string GetAsString()
		{
			if (IndexConfigurationType == IndexConfigurationType.Legacy)
				return ConfigurationName;

			if (string.IsNullOrEmpty(RepositoryConnectionId))
				return ConfigurationName;

			return RepositoryConnectionId + '_' + ConfigurationName;
		}

		public override bool Equals(object otherAny)
		{
			if (ReferenceEquals(this, otherAny))
				return true;

			var other = otherAny as IndexName;
			if (other == null)
				return false;

			if (!EqualityHelper.Equals(ConfigurationName, other.ConfigurationName))
				return false;
			if (!EqualityHelper.Equals(RepositoryConnectionId, other.RepositoryConnectionId))
				return false;
			if (!EqualityHelper.Equals(IndexConfigurationType, other.IndexConfigurationType))
				return false;

			return true;
		}

		/// <summary>
		/// Null strings are skipped; with both strings null the result is 17 * 23 = 391 plus the
		/// configuration type's hash.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = 17;

			if (ConfigurationName != null)
				hash = hash * 23 + ConfigurationName.GetHashCode();

			if (RepositoryConnectionId != null)
				hash = hash * 23 + RepositoryConnectionId.GetHashCode();

			hash = hash * 23 + IndexConfigurationType.GetHashCode();

			return hash;
		}

		public static string GetDefaultConfigurationName(IndexedDataType dataType)
		{
			switch (dataType)
			{
				case IndexedDataType.Metadata:
					return "M_DF8E37B7-D3CD-47bf-9464-FDF2DFF36DA3";
				case IndexedDataType.Filedata:
					return "F_61061386-E847-4cd5-9E0B-C08D391755AD";
				case IndexedDataType.Combined:
					return "C_B91D75EF-A924-4583-A7BA-2A8F3C5614C3";
				default:
					throw new System.ArgumentException(dataType.ToString(), nameof(dataType));
			}
		}
	}

	/// <summary>
	/// CustomSerializer marks this array for a custom native serializer, and ArrayItemsName gives
	/// the native field that holds the items.
	/// </summary>
	[NativeType("CMF_Int64Array", ArrayItemsName = "Values", CustomSerializer = true)]
	public class Int64Collection : System.Collections.ObjectModel.Collection<long>
	{
		public Int64Collection() { }

		/// <summary>
		/// The Collection base constructor wraps the given list instead of copying it, so changes
		/// to data show through this collection; a null list throws ArgumentNullException.
		/// </summary>
		public Int64Collection(System.Collections.Generic.IList<long> data)
			: base(data)
		{ }
	}

	[NativeType("CMF_IntegerArray", ArrayItemsName = "Integers")]
	public class IntegerCollection : System.Collections.ObjectModel.Collection<int>
	{
		public IntegerCollection() { }

		public IntegerCollection(System.Collections.Generic.IList<int> data)
			: base(data)
		{ }
	}

	[DataContract]
	[NativeType("CMF_ItemID")]
	public class ItemID : ExternalRepositoryID
	{
		[DataMember(Name = "id")]
		public int ID { get; set; }

		/// <summary>
		/// Sets only ID, leaving the repository fields null; a managed ID of 0 is then reported by
		/// IsUninitialized as uninitialized.
		/// </summary>
		public static ItemID Managed(int id)
		{
			var itemID = new ItemID();
			itemID.ID = id;
			return itemID;
		}

		/// <summary>
		/// Sets only the repository fields, so ID stays 0 and an unmanaged item is told apart from
		/// a managed one by its non-empty connection id.
		/// </summary>
		public static ItemID Unmanaged(string externalRepositoryName, string externalRepositoryItemId)
		{
			var itemID = new ItemID();
			itemID.RepositoryConnectionId = externalRepositoryName;
			itemID.RepositoryItemId = externalRepositoryItemId;
			return itemID;
		}
		public static ItemID Unmanaged(ExternalRepositoryID id)
		{
			var itemID = new ItemID();
			itemID.RepositoryConnectionId = id.RepositoryConnectionId;
			itemID.RepositoryItemId = id.RepositoryItemId;
			return itemID;
		}

		/// <summary>
		/// RepositoryItemId is not checked, so an item with ID 0, an empty connection id and some
		/// item id still counts as uninitialized.
		/// </summary>
		public bool IsUninitialized()
		{
			var idIsUninitialized = (this.ID == 0);
			var repositoryIsEmpty = string.IsNullOrEmpty(RepositoryConnectionId);

			return idIsUninitialized && repositoryIsEmpty;
		}

		public override int GetHashCode()
		{
			return EqualityComparer.GetHashCode(this);
		}

		public override bool Equals(object obj)
		{
			// A non-ItemID argument becomes null, and the comparer then returns false because this
			// instance is never null.
			var itemId = obj as ItemID;
			return EqualityComparer.Equals(this, itemId);
		}

		/// <summary>
		/// Provides equality comparer for item IDs.
		/// </summary>
		public static System.Collections.Generic.IEqualityComparer<ItemID> EqualityComparer { get; } = new Comparer();
		/// <summary>
		/// Provides equality comparer for item IDs.
		/// </summary>
		private class Comparer : System.Collections.Generic.IEqualityComparer<ItemID>
        {
			/// <summary>
			/// Combines item id, connection id and ID with factor 23, counting a null string as 0.
			/// For both strings null and ID 5: 17 * 23 = 391, 391 * 23 = 8993, 8993 * 23 = 206839,
			/// plus 5 gives 206844.
			/// </summary>
			public int GetHashCode(ItemID itemId)
			{
				return ((((17 * 23) + (itemId.RepositoryItemId?.GetHashCode() ?? 0)) * 23 +
					(itemId.RepositoryConnectionId?.GetHashCode() ?? 0)) * 23) +
					itemId.ID.GetHashCode();
			}

			/// <summary>
			/// String fields are compared with the string operator, which compares ordinal values,
			/// so ids that differ only in case are not equal.
			/// </summary>
			public bool Equals(ItemID itemA, ItemID itemB)
			{
				if (object.ReferenceEquals(itemA, itemB))
					return true;

				if (itemA == null || itemB == null)
					return false;

				if (itemA.RepositoryItemId != itemB.RepositoryItemId)
					return false;

				if (itemA.RepositoryConnectionId != itemB.RepositoryConnectionId)
					return false;

				if (itemA.ID != itemB.ID)
					return false;

				return true;
			}
		}
	}

	[DataContract]
	[NativeType("CMF_ItemSearchParameters")]
	public class ItemSearchParameters
	{
		/// <summary>
		/// maxNumberOfItems is stored as MaxNumberOfResults, which maps to the native lMaxResults
		/// field.
		/// </summary>
		public ItemSearchParameters(int propDefId, ConditionType conditionType, string searchString, int maxNumberOfItems)
		{
			this.PropertyDefinitionId = propDefId;
			this.Condition = conditionType;
			this.SearchString = searchString;
			this.MaxNumberOfResults = maxNumberOfItems;
		}

		public ItemSearchParameters() { }


		[NativeMember(FieldName = "lPropertyDef")]
		public int PropertyDefinitionId { get; set; }

		[NativeMember(FieldName = "eConditionType")]
		public ConditionType Condition { get; set; }

		[NativeMember(Type = "CMF_String", FieldName = "wszSearchString")]
		public string SearchString { get; set; }

		[NativeMember(FieldName = "lMaxResults")]
		public int MaxNumberOfResults { get; set; }
	}

	[DataContract]
	[NativeType("CMF_LanguageDetectionResult")]
	public class LanguageDetectionResult
	{
		[NativeMember(Type = "wchar_t*", Name = "Language")]
		public string Language { get; set; }

		/// <summary>
		/// Maps to a native ULONG, matching the unsigned range of the property.
		/// </summary>
		[NativeMember(Type = "ULONG", Name = "Confidence")]
		public uint Confidence { get; set; }
	}
}
