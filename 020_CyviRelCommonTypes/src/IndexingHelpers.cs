using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// Structure for ACL.
	/// </summary>
	[NativeType("CMF_ACL", CustomSerializer = true)]
	public class AccessControlList
	{
		/// <summary>
		/// Collection of bytes from serialization.
		/// </summary>
		public List<byte> Bytes { get; set; } = new List<byte>();
	}

	/// <summary>
	/// Settings as for indexing objects, to and from folders in document vaults, other repositories, and aux databases.
	/// </summary>
	[NativeType("CMF_AuxObjectIndexerSettings")]
	public class AuxObjectIndexerSettings
	{
		/// <param name="IndexerId">String Identifier of the configuration.</param>
		public string IndexerId { get; set; }
		/// <param name="IndexDocumentVault">Whether to index the objects in the document vault.</param>
		public bool IndexDocumentVault { get; set; }
		/// <param name="IndexObjectsWithNoFiles">Whether to index objects that have no associated file or files.</param>
		public bool IndexObjectsWithNoFiles { get; set; }
		/// <param name="IndexUnmanagedObjects">Whether to index unmanaged objects.</param>
		public bool IndexUnmanagedObjects { get; set; }
		/// <param name="IndexManagedObjects">Whether to index managed objects.</param>
		public bool IndexManagedObjects { get; set; }
		/// <param name="ReindexAfterObjectsChanged">Whether to reindex objects when they are changed.</param>
		public bool ReindexAfterObjectsChanged { get; set; }
		/// <param name="ReindexAfterObjectDestroyed">Whether to reindex after objects are destroyed.</param>
		public bool ReindexAfterObjectDestroyed { get; set; }
		/// <param name="IndexCheckedOutObjects">Whether to index a checked out object.</param>
		public bool IndexCheckedOutObjects { get; set; }
		/// <param name="IndexAllVersions">Whether to index all versions of an object.</param>
		public bool IndexAllVersions { get; set; }
		/// <param name="ReindexFileChangesOnly">Whether to reindex objects only when their files change.</param>
		public bool ReindexFileChangesOnly { get; set; }
		/// <param name="ExternalRepositoryPaths">A list of paths in the external repository from which to index.</param>
		public FolderCollection ExternalRepositoryPaths { get; set; } = new FolderCollection();
		/// <param name="ExternalRepositoryPathsToExclude">A list of paths in the external repository which should be excluded from indexing.</param>
		public FolderCollection ExternalRepositoryPathsToExclude { get; set; } = new FolderCollection();
		/// <param name="ObjectTypeFilter">A list of object type identifiers to filter the objects that get indexed.</param>
		public IntegerCollection ObjectTypeFilter { get; set; } = new IntegerCollection();
		/// <param name="IndexFolderObjects">Whether to index folder objects.</param>
		public bool IndexFolderObjects { get; set; }
		/// <param name="RequiredFileExtensions">A list of file extensions an external object must have to be indexed.</param>
		public WrappedStringCollection RequiredFileExtensions { get; set; } = new WrappedStringCollection();
		/// <param name="IgnoredFileExtensions">A list of file extensions an external object may not have to be indexed.</param>
		public WrappedStringCollection IgnoredFileExtensions { get; set; } = new WrappedStringCollection();
		/// <param name="QuickReindexIntervalInHours">How often to refresh the quick index, in hours.</param>
		public uint QuickReindexIntervalInHours { get; set; }
		/// <param name="FullReindexIntervalInHours">How often to refresh the full index, in hours.</param>
		public uint FullReindexIntervalInHours { get; set; }
		/// <param name="MaxObjectsInBatch">Maximum amount of objects in one batch.</param>
		public uint MaxObjectsInBatch { get; set; }
		/// <param name="RequireDbTransaction">Whether indexing requires a database transaction.</param>
		public bool RequireDbTransaction { get; set; }
		/// <param name="NotifyEmptyObjectSets">Whether to notify also about empty object sets.</param>
		public bool NotifyEmptyObjectSets { get; set; }

		/// <summary>
		/// Deep copy of the settings.
		/// </summary>
		/// <returns>Deep copy of the settings.</returns>
		public AuxObjectIndexerSettings DeepCopy()
		{
			// Flags and intervals are value types and copied directly; the folder paths are
			// rebuilt item by item so the copy shares no Folder or FolderInfo with the source.
			return new AuxObjectIndexerSettings()
			{
				IndexerId = this.IndexerId,
				IndexDocumentVault = this.IndexDocumentVault,
				ExternalRepositoryPaths = CopyCollection(this.ExternalRepositoryPaths, (Folder item) => new Folder() { FolderType = item.FolderType, Info = new Folder.FolderInfo(item.Info) }),
				ExternalRepositoryPathsToExclude = CopyCollection(this.ExternalRepositoryPathsToExclude, (Folder item) => new Folder() { FolderType = item.FolderType, Info = new Folder.FolderInfo(item.Info) }),
				ObjectTypeFilter = CopyCollection(this.ObjectTypeFilter, (int number) => number),
				IndexFolderObjects = this.IndexFolderObjects,
				IndexObjectsWithNoFiles = this.IndexObjectsWithNoFiles,
				IndexUnmanagedObjects = this.IndexUnmanagedObjects,
				IndexManagedObjects = this.IndexManagedObjects,
				ReindexAfterObjectsChanged = this.ReindexAfterObjectsChanged,
				ReindexAfterObjectDestroyed = this.ReindexAfterObjectDestroyed,
				IndexCheckedOutObjects = this.IndexCheckedOutObjects,
				IndexAllVersions = this.IndexAllVersions,
				ReindexFileChangesOnly = this.ReindexFileChangesOnly,
				RequiredFileExtensions = this.CopyCollection(this.RequiredFileExtensions, ( WrappedString str ) => str),
				IgnoredFileExtensions = this.CopyCollection(this.IgnoredFileExtensions, ( WrappedString str ) => str),
				QuickReindexIntervalInHours = QuickReindexIntervalInHours,
				FullReindexIntervalInHours = FullReindexIntervalInHours,
				MaxObjectsInBatch = MaxObjectsInBatch,
				RequireDbTransaction = RequireDbTransaction,
				NotifyEmptyObjectSets = NotifyEmptyObjectSets
			};
		}

		/// <summary>
		/// A null source collection stays null in the copy instead of turning into an empty one.
		/// Items are snapshotted into an array first, then passed through makeCopy in their
		/// original order.
		/// </summary>
		private TCollection CopyCollection<TCollection, TInnerType>(TCollection collection, Func<TInnerType, TInnerType> makeCopy)
			where TCollection : System.Collections.ObjectModel.Collection<TInnerType>, new()
		{
			if(collection == null)
				return default(TCollection);

			var items = new TInnerType[collection.Count];
			collection.CopyTo(items, 0);
			var newCollection = new TCollection();
			foreach(var item in items)
				newCollection.Add(makeCopy(item));
			return newCollection;
		}
	}
	/// <summary>
	/// This contains an collection of indexer settings for indexing objects.
	/// </summary>
	public class AuxObjectIndexerSettingsCollection : System.Collections.ObjectModel.Collection<AuxObjectIndexerSettings>
	{
		/// <summary>
		/// Creates a new collection with default values.
		/// </summary>
		public AuxObjectIndexerSettingsCollection() { }

		/// <summary>
		/// Creates a new collection from the given settings.
		/// </summary>
		/// <param name="sourceCollection">Data to source the collection from.</param>
		public AuxObjectIndexerSettingsCollection(IEnumerable<AuxObjectIndexerSettings> sourceCollection)
			: base(sourceCollection.ToList())
		{ }
	}

	/// <summary>
	/// Extension library invocation information.
	/// </summary>
	/// <remarks>This is <i>not</i> the same as <see cref="OperationInformation"/>.</remarks>
	[Serializable]
	[NativeType("CMF_ExtensionCallInformation")]
	public class CallInformation
	{
		/// <summary>
		/// User ID creator of the vault session.
		/// </summary>
		[NativeMember(Name = "UserID")]
		public int UserID { get; set; }
		/// <summary>
		/// Which special user type (if any) is used.
		/// </summary>
		[NativeMember(Name = "easut")]
		public ExtensionAuthenticationSpecialUserType SpecialUserType { get; set; }
		/// <summary>
		/// Whether <see cref="SessionID"/> contains valid usable information.
		/// </summary>
		public bool HasSession { get; set; }
		/// <summary>
		/// Session ID in binary format.
		/// </summary>
		[NativeMember(Name = "sessID", Type = "SESSIONID")]
		[SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Session id is a special case. The arrayness is part of the type.")]
		public byte[] SessionID { get; set; } = new byte[64];
		/// <summary>
		/// GUID identifying the activity of the caller.
		/// </summary>
		[NativeMember(Name = "CallerActivityId")]
		public Guid CallerActivityId { get; set; }
		/// <summary>
		/// Capabilities of the client that initiated the operation.
		/// </summary>
		public ClientCapabilities ClientCapabilities { get; set; } = new ClientCapabilities();

		/// <summary>
		/// Whether user can see all objects.
		/// </summary>
		public bool UserCanSeeAllObjects { get; set; }

		/// <summary>
		/// Whether user can edit and delete all objects.
		/// </summary>
		public bool UserCanEditAndDeleteAllObjects { get; set; }

		/// <summary>
		/// Whether user can see deleted objects.
		/// </summary>
		public bool UserCanSeeDeletedObjects { get; set; }
	}

	/// <summary>
	/// Class of objects.
	/// </summary>
	[NativeType("CMF_Class")]
	public class Class
	{
		///<param name="DefaultWorkflow">Default workflow for the class.</param>
		[NativeMember(FieldName = "lWorkflow")]
		[DataMember]
		public int DefaultWorkflow { get; set; }
		///<param name="ObjectType">Identifier of the object type for the class.</param>
		[DataMember]
		public int ObjectType { get; set; }
		///<param name="NamePropertyDef">Property definition id that constitutes name of the item.</param>
		[DataMember]
		public int NamePropertyDef { get; set; }
		///<param name="ForceWorkflow">Is workflow required.</param>
		[DataMember]
		public bool ForceWorkflow { get; set; }
	}

	/// <summary>
	/// Client capability flags, to signify what the client supports.
	/// </summary>
	/// <seealso cref="CyviRel.Common.Types.CallInformation.ClientCapabilities"/>
	[Serializable]
	[NativeType("CMF_ClientCapabilities")]
	public class ClientCapabilities
	{
		///<summary>
		///Whether the client supports a property definition to be marked as (un)searchable.
		///</summary>
		public bool PropertyDefSearchabilitySupported { get; set; }
		///<summary>
		///Whether the client supports unmanaged objects.
		///</summary>
		public bool UnmanagedObjectsSupported { get; set; }
		///<summary>
		///Whether the client supports extension authentication data push.
		///</summary>
		public bool ExtensionAuthenticationDataPushSupported { get; set; }
		///<summary>
		///Whether the client supports custom API data push.
		///</summary>
		public bool CustomApiDataPushSupported { get; set; }
		///<summary>
		///Whether the client supports unknown file sizes.
		///</summary>
		public bool UnknownFileSizeSupported { get; set; }
		///<summary>
		///Whether the client supports typed metadata suggestions.
		///</summary>
		public bool TypedMetadataSuggestionsSupported { get; set; }
	}

	/// <summary>
	/// Constants.
	/// </summary>
	public static class Constants
	{
		#region Native undocumented
		/// <summary>
		/// Referring to the object type which is uninitialized.
		/// </summary>
		public const int UninitializedObjectType = -2;

		/// <summary>
		/// Referring to the value list classes.
		/// </summary>
		public const int ValueListClasses = 1;

		/// <summary>
		/// Referring to the value list sources.
		/// </summary>
		public const int ValueListSources = 18;

		/// <summary>
		/// Built-in property definition "Class".
		/// </summary>
		public const int PropertyDefClass = 100;

		/// <summary>
		/// Built-in property definition for the repository.
		/// </summary>
		public const int PropertyDefRepository = 102;

		/// <summary>
		/// Built-in property definition for the location.
		/// </summary>
		public const int PropertyDefLocation = 103;

		/// <summary>
		/// Built-in property definition for incomplete metadata.
		/// </summary>
		public const int PropertyDefIncompleteMetadata = 104;
		#endregion Native undocumented

		/// <summary>
		/// Object class identifier for unmanaged objects.
		/// </summary>
		public const int UnmanagedObjectClassId = -107;


		/// <summary>
		/// Lookup ID to denote an external reference.
		/// </summary>
		public const int ExternalReferenceLookupId = -1;

		/// <summary>
		/// File time which represents default, uninitialized file time in local time.
		/// </summary>
		public static readonly DateTime ZeroFileTime = DateTime.FromFileTime(0);

		/// <summary>
		/// File time which represents default, uninitialized file time in UTC.
		/// </summary>
		public static readonly DateTime ZeroFileTimeUtc = DateTime.FromFileTimeUtc(0);

		/// <summary>
		///	Base property definitions of an object.
		/// </summary>
		public static readonly HashSet<int> ObjectBasePropertyDefs = new HashSet<int>() { PropertyDefRepository };
	}
	/// <summary>
	/// Helper class enabling strongly typed parametrized comparison of two objects by first comparing the references.
	/// </summary>
	internal static class EqualityHelper
	{
		/// <summary>
		/// Three-way outcome of the reference check: Unknown means neither shortcut applied and the
		/// type's own Equals must decide.
		/// </summary>
		private enum ComparisonResult
		{
			/// <summary>
			/// Objects were not compared.
			/// </summary>
			Unknown,

			/// <summary>
			/// Objects are equal based on reference comparison.
			/// </summary>
			Equal,

			/// <summary>
			/// Objects are unequal based on reference comparison.
			/// </summary>
			Unequal,
		}

		/// <summary>
		/// Examines references and then calls Equals method of left variable with right variable and returns the result.
		/// </summary>
		/// <typeparam name="T">The class to compare.</typeparam>
		/// <param name="left">Left comparand.</param>
		/// <param name="right">Right comparand.</param>
		/// <returns>True if the comparands are considered equal, false otherwise.</returns>
		internal static bool Equals<T>(T left, T right)
		{
			// Handles same reference and exactly-one-null before calling Equals, so left.Equals is
			// never called on a null left.
			switch(ReferenceEquals(left, right))
			{
				case ComparisonResult.Equal:
					return true;
				case ComparisonResult.Unequal:
					return false;
				case ComparisonResult.Unknown:
					// Reached only when both are non-null and different references; when both are
					// null the Equal case returns first.
					return left.Equals(right);
				default:
					// Unreachable for the three enum values; guards against a value added to the
					// enum but not handled here.
					throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Examines references and then calls Equals method of left variable with right variable and optional parameter P and returns the result.
		/// </summary>
		/// <typeparam name="T">The class to compare.</typeparam>
		/// <typeparam name="P">Type of parameter that may affect comparison.</typeparam>
		/// <param name="left">Left comparand.</param>
		/// <param name="right">Right comparand.</param>
		/// <param name="param">Parameter affecting the comparison.</param>
		/// <returns>True if the comparands are considered equal, false otherwise.</returns>
		internal static bool Equals<T, P>(T left, T right, P param) where T : IHasParametrizedComparison<P>
		{
			// Same reference shortcuts as the unparameterized overload, so the parameterized
			// Equals only ever runs on two non-null objects.
			switch(ReferenceEquals(left, right))
			{
				case ComparisonResult.Equal:
					return true;
				case ComparisonResult.Unequal:
					return false;
				case ComparisonResult.Unknown:
					return left.Equals(right, param);
				default:
					throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Named like object.ReferenceEquals but returns a three-state result; the explicit object.
		/// prefix inside keeps the calls from resolving back to this method.
		/// </summary>
		private static ComparisonResult ReferenceEquals<T>(T left, T right)
		{
			if(object.ReferenceEquals(left, right))
			{
				return ComparisonResult.Equal;
			}
			// Exactly one side null means unequal; both null was already caught by the identity
			// check above.
			if(object.ReferenceEquals(left, null) != object.ReferenceEquals(right, null))
			{
				return ComparisonResult.Unequal;
			}
			return ComparisonResult.Unknown;
		}
	}

	/// <summary>
	/// The response of an extension authentication query.
	/// </summary>
	[DataContract]
	[NativeType("CMF_ExtensionAuthenticationResponse")]
	public class ExtensionAuthenticationResponse
	{
		/// <summary>
		/// Name of the plugin configuration that generated this response.
		/// </summary>
		[DataMember(Name = "configurationName")]
		[NativeMember(Name = "ConfigurationName")]
		public string ConfigurationName { get; set; }

		/// <summary>
		/// Name/value pairs returned by the request.
		/// </summary>
		[DataMember(Name = "output")]
		[NativeMember(Name = "Output")]
		public NamedValueCollection Output { get; set; } = new NamedValueCollection();

		/// <inheritdoc/>
		public override bool Equals(object otherAny)
		{
			// Check reference
			if((object)this == otherAny)
				return true;

			// Check cast
			ExtensionAuthenticationResponse other = otherAny as ExtensionAuthenticationResponse;
			// Catches both a null argument and an object of another type, since the as-cast yields
			// null for either.
			if(other == null)
				return false;

			// Ordinal comparison; two null names compare equal.
			if(!string.Equals(ConfigurationName, other.ConfigurationName))
				return false;
			// Throws if this instance's Output is null, even though GetHashCode allows it to be
			// null.
			if(!Output.Equals(other.Output))
				return false;

			return true;
		}

		/// <inheritdoc/>
		public override int GetHashCode()
		{
			// Hash mixes the fields with the multiplier 23 from a seed of 17 * 23 = 391; equal
			// objects give equal hashes only if Output's own hash agrees with its Equals.
			int hash = 17 * 23;
			hash = (hash + ((ConfigurationName == null) ? 0 : ConfigurationName.GetHashCode())) * 23;
			hash = hash + ((Output == null) ? 0 : Output.GetHashCode());
			return hash;
		}

		/// <summary>
		/// Checks whether the authentication data is valid.
		/// </summary>
		public bool HasValidAuthenticationData()
		{
			// Requires both a non-empty configuration name and at least one output value; an empty
			// Output makes the data invalid even with a name.
			bool hasValidAuthenticationData = false;

			// A null Output throws here rather than counting as invalid.
			if(!string.IsNullOrEmpty(ConfigurationName) && Output.Count > 0)
			{
				hasValidAuthenticationData = true;
			}

			return hasValidAuthenticationData;
		}

		/// <summary>
		/// Checks whether the authentication data is valid.
		/// </summary>
		/// <param name="pluginInfos">The extension configuration names that are allowed for the server.</param>
		/// <returns>True if <see cref="ConfigurationName"/> is one of the allowed values in <paramref name="pluginInfos"/> and <see cref="Output"/> contains at least one value.</returns>
		public bool HasValidAuthenticationData(PluginInfoCollection pluginInfos)
		{
			// Basic checks run first, so the plugin list is searched only for data that already
			// has a name and output.
			if(!HasValidAuthenticationData())
				return false;
			// Names must match exactly in invariant culture, case included. An empty plugin
			// collection always gives false; a null one throws.
			return pluginInfos.Any(p => string.Compare(this.ConfigurationName, p.Name, StringComparison.InvariantCulture) == 0);
		}
	}

	/// <summary>
	/// Helper methods for <see cref="ExtensionAuthenticationSpecialUserType"/>.
	/// </summary>
	public static class ExtensionAuthenticationSpecialUserTypeHelper
	{
		/// <summary>
		/// Determines whether a special user type represents a special user.
		/// </summary>
		/// <param name="userType">The type to examine.</param>
		/// <returns><c>true</c> if <paramref name="userType"/> is not <see cref="ExtensionAuthenticationSpecialUserType.None"/>, otherwise <c>false</c>.</returns>
		public static bool IsSpecialUser(ExtensionAuthenticationSpecialUserType userType)
		{
			// Every known value is listed so that an unlisted value fails loudly instead of
			// silently counting as non-special.
			switch(userType)
			{
				case ExtensionAuthenticationSpecialUserType.None:
					return false;
				case ExtensionAuthenticationSpecialUserType.Common:
				case ExtensionAuthenticationSpecialUserType.Background:
				case ExtensionAuthenticationSpecialUserType.Permissions:
					return true;
				default:
					// Throws for any value outside the listed four, including values cast from
					// integers.
					throw new ArgumentException(string.Format("Unknown user type: {0}", userType));
			}
		}
	}

	/// <summary>
	/// Authentication target that can use extensions to authenticate with remote systems.
	/// </summary>
	[Serializable()]
	[DataContract()]
	[NativeType("CMF_ExtensionAuthenticationTarget")]
	public class ExtensionAuthenticationTarget
	{
		/// <summary>
		/// Identifier of the target that can be used when saving data.
		/// </summary>
		[DataMember(Name = "id")]
		[NativeMember(Name = "ID")]
		public string ID { get; set; }

		/// <summary>
		/// Display name of the target to show to users.
		/// </summary>
		[DataMember(Name = "displayName")]
		[NativeMember(Name = "DisplayName")]
		public string DisplayName { get; set; }

		/// <summary>
		/// The identifier for an icon to show to users next to the target name.
		/// </summary>
		[DataMember(Name = "iconID")]
		[NativeMember(Name = "IconID")]
		public string IconID { get; set; }

		/// <summary>
		/// Whether authentication data for this target must be user specific.
		/// </summary>
		[DataMember(Name = "requiresUserSpecificAuthentication")]
		[NativeMember(Name = "RequiresUserSpecificAuthentication")]
		public bool RequiresUserSpecificAuthentication { get; set; }

		/// <summary>
		/// Configuration data for all suitable (extension configurations).
		/// </summary>
		[DataMember(Name = "pluginInfos")]
		[NativeMember(Name = "PluginInfos")]
		public PluginInfoCollection PluginInfos { get; set; } = new PluginInfoCollection();
	}

	/// <summary>
	/// Collection of <see cref="ExternalRepositoryID"/>.
	/// </summary>
	public class ExternalRepositoryIdCollection : System.Collections.ObjectModel.Collection<ExternalRepositoryID>
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public ExternalRepositoryIdCollection()
		{ }

		/// <summary>
		/// Creates a collection with given initial values.
		/// </summary>
		/// <param name="identities">Initial values.</param>
		public ExternalRepositoryIdCollection(IList<ExternalRepositoryID> identities) : base(identities)
		{ }
	}

	/// <summary>
	/// Container for all <see cref="FileId">FileIDs</see> of an object.
	/// </summary>
	[NativeType("CMF_FileIDArray", ArrayItemsName = "FileIDs")]
	public class FileIdCollection : System.Collections.ObjectModel.Collection<FileId>
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public FileIdCollection()
		{ }

		/// <summary>
		/// Creates a collection with given initial values.
		/// </summary>
		/// <param name="fileIds">Initial values.</param>
		public FileIdCollection(IList<FileId> fileIds) : base(fileIds)
		{ }
	}

	/// <summary>
	/// Information expected by full-text indexers to determine the state of a file.
	/// </summary>
	[DataContract]
	[NativeType("CMF_FileInfoForFIX")]
	public class FileInfoForFIX
	{
		/// <summary>
		/// Version of the object in question.
		/// </summary>
		[NativeMember(Name = "ObjFileVer")]
		[DataMember(Name = "fileVer")]
		public ObjFileVer ObjFileVersion { get; set; }

		/// <summary>
		/// Whether the object or the file was destroyed.
		/// </summary>
		[NativeMember(Name = "Destroyed")]
		[DataMember(Name = "isDestroyed")]
		public bool Destroyed { get; set; }

		/// <summary>
		/// Logical file size in bytes.
		/// </summary>
		[DataMember(Name = "logicalSize")]
		public long LogicalSize { get; set; }

		/// <summary>
		/// Extension of the file.
		/// </summary>
		[DataMember(Name = "extension")]
		public string Extension { get; set; }
		
		/// <summary>
		/// Relative relevance score of the file.
		/// </summary>
		[DataMember(Name = "relativeRelevanceScore")]
		public float RelativeRelevanceScore { get; set; }

		/// <summary>
		/// The IDs of files of the object.
		/// </summary>
		[NativeMember(Name = "AllFiles")]
		[DataMember(Name = "fileIds")]
		public FileIdCollection AllFiles { get; set; }

		/// <summary>
		/// The logical time of the file version.
		/// </summary>
		[NativeMember(Name = "VersionForFIX")]
		[DataMember(Name = "logicalVersion")]
		public LogicalTimestamp LogicalVersion { get; set; }

		/// <summary>
		/// The object data.
		/// </summary>
		[NativeMember(IsPointer = true)]
		[DataMember(Name = "objectData")]
		public ObjectVersionExWithProperties ObjectData { get; set; }

		/// <summary>
		/// Last modified time of the indexed data.
		/// </summary>
		[NativeMember(Name = "LastModifiedForIndexing", Type = "FILETIME")]
		[DataMember(Name = "lastModifiedForIndexing")]
		public DateTime LastModifiedForIndexing { get; set; }

		/// <summary>
		/// Path in the external repository.
		/// </summary>
		[NativeMember(IsPointer = true)]
		public FolderCollection RepositoryPath { get; set; }
	}

	/// <summary>
	/// A class representing a folder.
	/// </summary>
	[DataContract]
	[NativeType("CMF_Folder", CustomSerializer = true)]
	public class Folder
	{
		/// <summary>
		/// Available folder info types.
		/// </summary>
		[DataContract]
		public class FolderInfo
		{
			/// <summary>
			/// Initializes a new instance of the <see cref="FolderInfo"/> class.
			/// </summary>
			public FolderInfo() { }

			/// <summary>
			/// Copies only the external view ID; a null source or one without that ID gives an
			/// empty FolderInfo, never an exception.
			/// </summary>
			internal FolderInfo(FolderInfo source)
			{
				if(source != null && source.asExternalViewId != null)
				{
					// A fresh ExternalRepositoryID, so the copy does not share the ID object with
					// the source.
					this.asExternalViewId = new ExternalRepositoryID(source.asExternalViewId);
				}
			}

			/// <summary>
			/// The external repository identifier of the view.
			/// </summary>
			[DataMember]
			public ExternalRepositoryID ExternalViewID
			{
				// Null unless an external view ID was set.
				get
				{
					return this.asExternalViewId;
				}
				// Clears the union before storing, so only one variant is ever held.
				set
				{
					// With a single variant this only nulls the field, but keeps the union rule in
					// place for added variants.
					Reset();
					this.asExternalViewId = value;
				}
			}

			#region Implementation of Union type
			/// <summary>
			/// Clears every variant field of the union; each setter calls it before storing its own
			/// value.
			/// </summary>
			private void Reset()
			{
				this.asExternalViewId = null;
			}

			private ExternalRepositoryID asExternalViewId = null;
			#endregion
		}

		/// <summary>
		/// Backing field; may hold stale info while FolderType is DocumentFolder, because the
		/// getter hides it then.
		/// </summary>
		private FolderInfo folderInfo;
		/// <summary>
		/// Type of the folder.
		/// </summary>
		[DataMember]
		public FolderType FolderType { get; set; }

		/// <summary>
		/// Info of the folder; null for document folders.
		/// </summary>
		[DataMember]
		public FolderInfo Info
		{
			// Document folders never expose info: null is returned even if a value was set
			// earlier.
			get
			{
				if(this.FolderType == FolderType.DocumentFolder)
					return null;
				// Any other folder type lazily gets an empty FolderInfo, so callers need no null
				// check.
				if(folderInfo == null)
					folderInfo = new FolderInfo();
				return folderInfo;
			}
			// Stored whatever the folder type; a value set on a document folder appears again if
			// the type changes.
			set { folderInfo = value; }
		}

		/// <summary>
		/// Sets the folder as the external view of the given identifier
		/// </summary>
		/// <param name="id">ID of the folder.</param>
		public void SetExternalRepositoryID(ExternalRepositoryID id)
		{
			// The type is set first, because the Info getter returns null for document folders and
			// the next lines would fail.
			this.FolderType = FolderType.ExternalViewFolder;
			// A new FolderInfo is used so no info from an earlier state carries over.
			this.Info = new FolderInfo();
			// Reads Info back through the getter, which works only because the type is no longer
			// DocumentFolder.
			this.Info.ExternalViewID = id;
		}
	}

	/// <summary>
	/// Class representing ordered collection of folders.
	/// </summary>
	[NativeType("CMF_FolderArray", ArrayItemsName = "Folders")]
	public class FolderCollection : System.Collections.ObjectModel.Collection<Folder>
	{
		/// <summary>
		/// Creates a collection.
		/// </summary>
		public FolderCollection() { }
	}

	/// <summary>
	/// Representation of a folder holding its element type and data.
	/// </summary>
	[DataContract]
	[NativeType("CMF_FolderData", CustomSerializer = true)]
	public class FolderData : IHasObjID, IHasExternalRepositoryID
	{
		/// <summary>
		/// Value of the data of the folder.
		/// </summary>
		[DataContract]
		public class Data
		{
			/// <summary>
			/// Initializes a new instance of the <see cref="Data"/> class.
			/// </summary>
			public Data() { }

			/// <summary>
			/// Copies only the external view into a new ExternalView; unlike FolderInfo's copy
			/// constructor, a null source throws here.
			/// </summary>
			internal Data(Data source)
			{
				if(source.asExternalView != null)
				{
					// A new ExternalView instance, so the copy shares no view object with the
					// source.
					this.asExternalView = new ExternalView(source.asExternalView);
				}
			}

			/// <summary>
			/// Info of an external view folder.
			/// </summary>
			[DataMember]
			public ExternalView ExternalView
			{
				// Null unless an external view was set.
				get
				{
					return this.asExternalView;
				}
				// Clears the union first so only one variant is ever held.
				set
				{
					// Keeps the single-variant rule once more variants are added.
					Reset();
					this.asExternalView = value;
				}
			}

			#region Implementation of Union type
			/// <summary>
			/// Nulls every variant field of the union.
			/// </summary>
			private void Reset()
			{
				this.asExternalView = null;
			}

			private ExternalView asExternalView = null;
			#endregion
		}

		/// <summary>
		/// Backing field; hidden by the getter while FolderType is DocumentFolder.
		/// </summary>
		private Data data;

		/// <summary>
		/// The type of the folder.
		/// </summary>
		[DataMember]
		public FolderType FolderType { get; set; }

		/// <summary>
		/// Data for the folder.
		/// </summary>
		[DataMember]
		public Data Value
		{
			// Document folders never expose data, whatever the backing field holds.
			get
			{
				// A set value is kept but not returned while the type is DocumentFolder.
				if(this.FolderType == FolderType.DocumentFolder)
					return null;
				// Other folder types get an empty Data created lazily.
				if(data == null)
					data = new Data();
				return data;
			}
			// Stored regardless of folder type.
			set { data = value; }
		}

		/// <summary>
		/// Location of the folder as a sequence of folders.
		/// </summary>
		[NativeMember(IsPointer = true)]
		public FolderCollection Location { get; set; }

		/// <summary>
		/// Name of the location of the folder.
		/// </summary>
		[NativeMember(Type = "wchar_t*")]
		public string LocationName { get; set; }

		/// <summary>
		/// ID of the external object.
		/// </summary>
		public ObjID ObjID
		{
			// Null for any folder that is not an external view.
			get
			{
				if(this.FolderType != FolderType.ExternalViewFolder)
					return null;
				// Reads the backing field directly, so an external view folder whose data or
				// ExternalView was never set throws here instead of returning null.
				return data.ExternalView.ObjID;
			}
		}

		/// <summary>
		/// Identity of the external repository to which the objects of this view belong to.
		/// </summary>
		public ExternalRepositoryID ExternalRepositoryID
		{
			// Null for any folder that is not an external view.
			get
			{
				if(this.FolderType != FolderType.ExternalViewFolder)
					return null;
				// Like ObjID, needs both data and its ExternalView to be set, or it throws.
				return data.ExternalView.ExternalRepositoryID;
			}
		}

		/// <summary>
		/// Sets the folder as the external view of the given value.
		/// </summary>
		/// <param name="externalView">Data of the external view folder.</param>
		public void SetExternalView(ExternalView externalView)
		{
			// Type and data are set together so the ObjID and ExternalRepositoryID getters find
			// both.
			this.FolderType = FolderType.ExternalViewFolder;
			// Replaces any earlier data completely instead of changing it in place.
			this.data = new Data() { ExternalView = externalView };
		}
	}

	/// <summary>
	/// Configuration of the information in which to request a folder.
	/// </summary>
	[DataContract]
	[NativeType("FOLDERDATAREQUESTFLAGS", IsEnum = true)]
	public class FolderDataRequestFlags : ICloneable
	{
		/// <summary>
		/// Whether the <see cref="FolderData"/> should contain extended information (Location and LocationName).
		/// </summary>
		[NativeEnumValue(1u, Name = "FOLDERINFO")]
		[DataMember(EmitDefaultValue = false)]
		public bool FolderInfoRequested { get; set; }

		/// <summary>
		/// Whether the <see cref="FolderData"/> should contain the location of the folder.
		/// </summary>
		[NativeEnumValue(2u, Name = "LOCATION")]
		[DataMember(EmitDefaultValue = false)]
		public bool LocationRequested { get; set; }

		/// <summary>
		/// Whether access control list information is requested.
		/// </summary>
		[NativeEnumValue(4u, Name = "ACL")]
		[DataMember(EmitDefaultValue = false)]
		public bool AclRequested { get; set; }

		/// <summary>
		/// Clones the object.
		/// </summary>
		/// <returns>A clone of the data.</returns>
		public object Clone()
		{
			// All three flags are bools, so a field-by-field copy gives a fully independent clone.
			return new FolderDataRequestFlags()
			{
				FolderInfoRequested = this.FolderInfoRequested,
				LocationRequested = this.LocationRequested,
				AclRequested = this.AclRequested
			};
		}
	}

}
