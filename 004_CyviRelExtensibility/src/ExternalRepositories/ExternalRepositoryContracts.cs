using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Authentication;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Kinds of connector errors; they decide how the server handles and shows an error.
	/// </summary>
	[Serializable]
	public enum ErrorType
	{
		Generic = 0,
		Default = Generic,
		Other,
		Unknown,
		UnidentifiedError,
		InternalError,
		Exception,
		NotFound,
		ObjectNotFound,
		ObjectVersionNotFound,
		FileNotFound,
		Unauthorized,
		AccessDenied,
		Forbidden,
		Authentication,
		AuthenticationFailed,
		Canceled,
		Invisible,
		Network,
		ExternalClass
	}

	/// <summary>
	/// How much a connector reports.
	/// </summary>
	[Serializable]
	public enum ErrorReportingLevel
	{
		NormalOperation = 0,
		Error,
		Info,
		Debug
	}

	/// <summary>
	/// Sensitivity of logged data; a lower value is more sensitive.
	/// </summary>
	[Serializable]
	public enum LoggingSensitivityLevel
	{
		ExtremelySensitiveData = 0,
		Sensitive,
		Normal,
		Low
	}

	/// <summary>
	/// State of a connection or index.
	/// </summary>
	[Serializable]
	public enum ConnectionState
	{
		Enabled = 0,
		Connected = Enabled,
		Open = Enabled,
		Working = Enabled,
		Available = Enabled,
		Disabled,
		NoConfiguration,
		Unresponsive
	}

	/// <summary>
	/// Why the server asks a connection for authentication.
	/// </summary>
	[Serializable]
	public enum AuthenticationReason
	{
		Default = 0,
		Authentication,
		PerformRepositoryOperation,
		Personal,
		Online,
		Common,
		CommonAccountUse,
		Indexing,
		Permissions,
		SettingsUpdate,
		BackgroundOperation,
		UserCredentialsIsCommonUser,
		UserCredentialsIsNotCommonUser,
		CookieManagement,
		OpenNewRepositoryConnection
	}

	/// <summary>
	/// How a connection authenticates to the repository.
	/// </summary>
	[Serializable]
	public enum ExtensionAuthenticationMode
	{
		/// <summary>Anonymous access; the indexer needs no account of its own either.</summary>
		NoAuthentication = 0,
		CommonIndexer = NoAuthentication,

		/// <summary>Everyone uses the common account, which must be signed in.</summary>
		UseCommonAuthentication = 1,
		CommonUser = UseCommonAuthentication,
		CommonAccount = UseCommonAuthentication,

		/// <summary>Each user signs in; the indexer signs in with an account of its own.</summary>
		UseUserAuthentication = 2,
		UsingOtherCredentials = UseUserAuthentication,
		/// <summary>Each user signs in with a Windows or directory account (the dashboard shows user-specific authentication).</summary>
		Windows = UseUserAuthentication,
		ActiveDirectory = UseUserAuthentication,

		Basic = 3,
		AppOnlyPrincipal = 6
	}

	/// <summary>
	/// What kind of file container an object is.
	/// </summary>
	[Serializable]
	public enum FileContainerType
	{
		None = 0,
		SingleDocument,
		MultiFile,
		Folder,
		ListItem
	}

	/// <summary>
	/// How exact a reported file size is.
	/// </summary>
	[Serializable]
	public enum FileSizePrecision
	{
		Exact = 0,
		Estimate,
		Unknown
	}

	/// <summary>
	/// On which level a connection can filter objects.
	/// </summary>
	[Serializable]
	public enum FilteringCapabilities
	{
		None = 0,
		OnObjectTypeLevel
	}

	[Serializable]
	public enum CrawlingAlgorithm
	{
		Unknown = 0,
		Full,
		Delta
	}

	[Serializable]
	public enum CrawlerInstanceDisplayDataCalculationStatus
	{
		NotCalculated = 0,
		Calculated
	}

	[Serializable]
	public enum CrawlerConsumerFunction
	{
		MetadataIndexing = 0,
		FiledataIndexing,
		CombinedIndexing
	}

	/// <summary>
	/// An identity that also has the server's own identifier.
	/// </summary>
	public interface IInternalIdentity<T>
	{
		T InternalIdentity { get; }
	}

	/// <summary>
	/// Keeps the authentication data of a connection.
	/// </summary>
	public interface IAuthenticationDataStore
	{
		AuthenticationData RetrieveAuthenticationData(AuthenticationInfoCollection supportedAuthentications);

		void UpdateAuthenticationData(AuthenticationData authenticationData, string loginName);
	}

	/// <summary>
	/// Access control options of a connection.
	/// </summary>
	public abstract class AclOptions : MarshalByRefObject
	{
		public abstract bool EnforceAcls { get; }

		public abstract bool EnforceAclsForFolderContents { get; }

		public abstract NamedAclUsage NamedAclUsage { get; }

		public abstract int? NamedAclId { get; }

		public abstract bool IndependentAclForManagedObjects { get; }
	}

	/// <summary>
	/// How repository users and groups are associated with server users.
	/// </summary>
	public abstract class AssociationOptions : MarshalByRefObject
	{
		public abstract IEnumerable<UserAssociationMethod> AssociationMethods { get; }

		public abstract bool LoginUserAssociation { get; }

		public abstract LoginGroupAssociation LoginGroupAssociation { get; }

		public abstract bool GroupReplication { get; }
	}

	/// <summary>
	/// Periods of the folder crawler.
	/// </summary>
	public abstract class FolderCrawlerOptions : MarshalByRefObject
	{
		public abstract int RefreshPeriodInHours { get; }

		public abstract int NewObjectCheckPeriodInHours { get; }

		public abstract bool IndexObjectDataAssociatedWithFolders { get; }
	}

	/// <summary>
	/// Server based file data indexing.
	/// </summary>
	public abstract class FiledataIndexingOptions : MarshalByRefObject
	{
		public abstract bool Enabled { get; }

		public abstract FolderCrawlerOptions FolderCrawlerOptions { get; }

		public abstract bool NotifyServerAboutChangesDuringIndexing { get; }
	}

	/// <summary>
	/// Combined content and metadata indexing for an external search engine.
	/// </summary>
	public abstract class CombinedIndexingOptions : MarshalByRefObject
	{
		public abstract bool Enabled { get; }

		public abstract FolderCrawlerOptions FolderCrawlerOptions { get; }

		public abstract bool NotifyServerAboutChangesDuringIndexing { get; }

		public abstract ParallelIndexingOptions ParallelIndexing { get; }
	}

	/// <summary>
	/// Options for finding faults in a connection.
	/// </summary>
	public abstract class DebugOptionsDeclaration : MarshalByRefObject
	{
		public abstract bool TrackFiles { get; }

		public abstract bool FastFolderCrawlerRefresh { get; }

		public abstract bool ShowErrorsInsteadOfIncompleteMetadata { get; }

		public abstract bool ReportMissingPermissionsWhenRetrievingFolderContents { get; }

		public abstract bool TreatAllErrorsAsGeneric { get; }

		public abstract ResponsivenessCheckOptions ResponsivenessCheck { get; }

		public abstract LoggingOptions LoggingOptions { get; }
	}

	[Serializable]
	[DataContract]
	public class SerializablePropertyDeclaration : PropertyDeclaration
	{
		[DataMember(Name = nameof(PropertyDefId), EmitDefaultValue = false)]
		public int? PropertyDefIdData { get; set; }

		[DataMember(Name = nameof(ExternalProperty), EmitDefaultValue = false)]
		public string ExternalPropertyData { get; set; }

		[DataMember(Name = nameof(MetadataSynchronizationMode), EmitDefaultValue = false)]
		public MetadataSynchronizationMode MetadataSynchronizationModeData { get; set; }

		public override int? PropertyDefId => PropertyDefIdData;

		public override string ExternalProperty => ExternalPropertyData;

		public override MetadataSynchronizationMode MetadataSynchronizationMode => MetadataSynchronizationModeData;

		public SerializablePropertyDeclaration()
		{
		}

		public SerializablePropertyDeclaration(PropertyDeclaration local)
		{
			PropertyDefIdData = local.PropertyDefId;
			ExternalPropertyData = local.ExternalProperty;
			MetadataSynchronizationModeData = local.MetadataSynchronizationMode;
		}
	}

	/// <summary>
	/// Identifies one version of a file.
	/// </summary>
	[Serializable]
	public class FileVersionIdentity : FileIdentity
	{
		/// <summary>
		/// How two file identities are compared.
		/// </summary>
		public enum Comparison
		{
			/// <summary>The file and its version must match.</summary>
			Version,

			/// <summary>Only the file must match.</summary>
			Name
		}

		public string FileVersionId { get; }

		public long SortKey { get; }

		public bool IsLatest { get; }

		public FileVersionIdentity(string id)
			: base(id)
		{
			this.FileVersionId = "";
			this.IsLatest = true;
		}

		public FileVersionIdentity(string id, string versionId, long sortKey)
			: base(id)
		{
			this.FileVersionId = versionId;
			this.SortKey = sortKey;
		}

		public FileVersionIdentity(string id, DateTime version)
			: this(id, version.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture), version.ToUniversalTime().Ticks)
		{
		}

		public bool Equals(FileIdentity other, Comparison comparison)
		{
			if (other == null || other.Id != this.Id)
				return false;
			if (comparison == Comparison.Name)
				return true;
			var otherVersion = other as FileVersionIdentity;
			return otherVersion != null && otherVersion.IsLatest == this.IsLatest && otherVersion.FileVersionId == this.FileVersionId;
		}

		public override bool Equals(object obj)
		{
			return this.Equals(obj as FileIdentity, Comparison.Version);
		}

		public override int GetHashCode()
		{
			return this.Id.GetHashCode() * 31 + (this.FileVersionId ?? "").GetHashCode();
		}

		public override string ToString()
		{
			return this.IsLatest ? this.Id : this.Id + "@" + this.FileVersionId;
		}
	}

	/// <summary>
	/// A downloaded file.
	/// </summary>
	[Serializable]
	public class FileContent : FileContentInfo
	{
		public FileContent(ObjectVersionInfo objectVersion, FileVersionIdentity fileVersionIdentity, Stream content)
		{
			this.ObjectVersion = objectVersion;
			this.FileVersionIdentity = fileVersionIdentity;
			this.Content = content;
			this.CanSeek = content != null && content.CanSeek;
			this.Size = this.CanSeek ? content.Length : -1;
		}
	}
}
