using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.ObjectIndexer
{
	/// <summary>
	/// Encapsulates configuration values for an object indexer.
	/// </summary>
	[Serializable]
	public class ObjectIndexerConfiguration
		: MarshalByRefObject
	{
		/// <summary>
		/// Maximum number of objects that can be returned for indexing in a single batch.
		/// </summary>
		public virtual uint MaxObjectsInBatch { get; set; } = 20U;

		/// <summary>
		/// Include objects in the vault itself in the objects for indexing.
		/// </summary>
		public virtual bool IndexDocumentVault { get; set; }

		/// <summary>
		/// Include objects that have no files in the search index;
		/// </summary>
		public virtual bool IndexObjectsWithNoFiles { get; set; }

		/// <summary>
		/// Include results from unmanaged objects (from vault extensibility plugins etc)
		/// </summary>
		public virtual bool IndexUnmanagedObjects { get; set; }

		/// <summary>
		/// Include results from managed objects (stored in the vault)
		/// </summary>
		public virtual bool IndexManagedObjects { get; set; }

		/// <summary>
		/// Reindex a whole external repository if an object within it is destroyed.
		/// </summary>
		public virtual bool ReindexAfterObjectDestroyed { get; set; }

		/// <summary>
		/// Use this flag to request the indexer to return all versions of each object, not just the latest version.
		/// Normally the indexer only indexes the latest version of objects, and if previous versions are provided
		/// (due to the flag being <c>false</c> here) it is an error.
		/// </summary>
		public virtual bool IndexAllVersions { get; set; }

		/// <summary>
		/// Include folders in the results.
		/// </summary>
		public virtual bool IndexFolderObjects { get; set; }

		/// <summary>
		/// How frequently to do quick reindexing
		/// </summary>
		public virtual uint QuickReindexIntervalInHours { get; set; }

		/// <summary>
		/// How frequently to do full reindexing
		/// </summary>
		public virtual uint FullReindexIntervalInHours { get; set; }

		/// <summary>
		/// Whether or not this indexer requires a database transaction (with all SQL Server instances locked).
		/// </summary>
		public virtual bool RequireDatabaseTransaction { get; set; }

		/// <summary>
		/// Whether or not to notify the callback to handle empty object sets (for example, external repository folders without any objects).
		/// </summary>
		public virtual bool NotifyEmptyObjectSets { get; set; }

		/// <summary>
		/// Folders in external repositories.
		/// </summary>
		/// <remarks>If this is not defined, the indexer uses folders that the
		/// account of the vault extensibility server has access to.</remarks>
		public virtual List<CyviRel.Extensibility.ExternalRepositories.FolderInExternalRepository> ExternalRepositoryFolders { get; set; } = new List<CyviRel.Extensibility.ExternalRepositories.FolderInExternalRepository>();

		/// <summary>
		/// Folders that are ignored from indexing, even if other settings would otherwise have included them.
		/// </summary>
		/// <remarks>As an example, if folder A is included in the indexing and protected, its subfolder
		/// B could be explicitly excluded from the indexing, resulting in that only A is indexed.</remarks>
		public virtual List<CyviRel.Extensibility.ExternalRepositories.FolderInExternalRepository> ExternalRepositoryFoldersToExclude { get; set; } = new List<CyviRel.Extensibility.ExternalRepositories.FolderInExternalRepository>();

		/// <summary>
		/// Object types to include in the results from the indexer.
		/// </summary>
		public virtual List<int> ObjectTypeFilter { get; set; } = new List<int>();

		/// <summary>
		/// Object file extensions to include in the results from the indexer.
		/// </summary>
		public virtual List<string> RequiredFileExtensions { get; set; } = new List<string>();

		/// <summary>
		/// Object file extensions to exclude from the results from the indexer.
		/// </summary>
		public virtual List<string> IgnoredFileExtensions { get; set; } = new List<string>();
	}
}
