/*
 * Identifies a SharePoint item by three things: its URL relative to the connector root part, the
 * URL of the nearest web that contains it, and an item type. From these it builds a string Id that
 * joins the three parts with '|'. One constructor takes SharePoint URLs and converts them against
 * the root part; the other takes connector URLs that are already converted. Parent identities come
 * from URL parents, and CreateSubPaths recurses up to the root to build the list that
 * GetPathToObject and GetPathToFolder turn into folder identities for a RepositoryPath.
 */
using System;
using System.Collections.Generic;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;
using Mfiles.SharePoint.Connector.Core.ExtensionMethods;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
	public class ConnectorIdentity
	{
		private readonly string _rootPart;
		public const char Delimiter = '|';
		public const string RootStandIn = "__ROOT__";
		
		private ConnectorUrl ConnectorUrl { get; }
		private ConnectorUrl ConnectorNearestWebUrl { get; }
		
		/// <summary>
		/// Uses the first letter of the enum name, so Folder gives "F" and Object gives "O", the
		/// codes that GetItemType reads back.
		/// </summary>
		private string ItemTypeIdentifier => ItemType.ToString()[0].ToString();

		public string Id => ConstructIdentityString();
		
		public bool IsRoot => ConnectorUrl.IsRoot;
		
		/// <summary>
		/// An item counts as a web when its own URL equals its nearest web URL.
		/// </summary>
		public bool IsWeb => ConnectorUrl.Equals(ConnectorNearestWebUrl);
		
		/// <summary>
		/// A folder is a Folder-typed item that is neither a web nor a list folder.
		/// </summary>
		public bool IsFolder => !IsWeb && !IsListFolder() && ItemType == ItemType.Folder;
		
		public ItemType ItemType { get; }

		public Guid? RecycledItemId { get; }
		
		public SharePointUrl SharePointUrl => ConnectorUrl.ToSharePointUrl(_rootPart);
		
		public SharePointUrl SharePointNearestWebUrl => ConnectorNearestWebUrl.ToSharePointUrl(_rootPart);

		public ConnectorIdentity(string rootPart, SharePointUrl itemUrl, SharePointUrl nearestWebUrl, ItemType itemType)
		{
			_rootPart = rootPart.EnsureNotNull("rootPart");
			ConnectorUrl = itemUrl.ToConnectorUrl(rootPart);
			ConnectorNearestWebUrl = nearestWebUrl.ToConnectorUrl(rootPart);
			ItemType = itemType;
		}

		public ConnectorIdentity(string rootPart, ConnectorUrl itemUrl, ConnectorUrl nearestWebUrl, ItemType itemType)
		{
			_rootPart = rootPart.EnsureNotNull("rootPart");
			ConnectorUrl = itemUrl;
			ConnectorNearestWebUrl = nearestWebUrl;
			ItemType = itemType;
		}

		private string ConstructIdentityString()
		{
			string[] parts = {ConnectorUrl.Value, ConnectorNearestWebUrl.Value, ItemTypeIdentifier};
			return string.Join($"{Delimiter}", parts);
		}
		
		/// <summary>
		/// Returns null for the root. Any other parent is always typed Folder.
		/// </summary>
		public ConnectorIdentity GetParentIdentity()
		{
			if (IsRoot)
			{
				return null;
			}
			
			ConnectorUrl parentUrl = ConnectorUrl.GetParent();
			// The parent of a web is taken as a web itself, so its nearest web is its own URL.
			// Every other item keeps its current nearest web.
			ConnectorUrl parentNearestWebUrl = IsWeb ? parentUrl : ConnectorNearestWebUrl;
			return new ConnectorIdentity(_rootPart, parentUrl, parentNearestWebUrl, ItemType.Folder);
		}
		
		public RepositoryPath GetPathToObject(string pathDisplayName, ObjectVersionIdentity objectVersionIdentity)
		{

			// The root has no parent folder to hold an object, so the path cannot be built.
			if (IsRoot)
			{
				throw new ConnectorException(ErrorType.Exception,
					"The method shall not be called for connector root.");
			}
			// Create path from the root to the parent
			// Then add objectVersionIdentity to the parent
			ConnectorIdentity parentFolder = GetParentIdentity();
			// The path runs from the root down to the parent, and the object is then attached at
			// the end.
			IEnumerable<FolderIdentity> subPath = CreateSubPaths(parentFolder).ConvertAll(i => i.AsFolderIdentity());

			return RepositoryPath.ToObject(pathDisplayName, subPath, objectVersionIdentity);
		}
		
		public RepositoryPath GetPathToFolder(string pathDisplayName)
		{
			IEnumerable<FolderIdentity> subPath = CreateSubPaths(this).ConvertAll(i => i.AsFolderIdentity());
			return RepositoryPath.ToFolder(pathDisplayName, subPath);
		}

		/// <summary>
		/// Take web "/sites/a" and URL "/sites/a/Lists/T/x". The remainder "/Lists/T/x" loses its
		/// first character and splits into "Lists", "T", "x", so the result is true. For URL
		/// "/sites/a/Docs" the split gives one part, which is also true. For "/sites/a/Docs/f" the
		/// first part is not "Lists", so the result is false.
		/// </summary>
		public bool IsListFolder()
		{
			// Removing the web part of the URL leaves "/List" or "/Lists/Name/...". Only the
			// leading occurrence is removed when the URL starts with it.
			string urlWithoutListIdentifier = ConnectorUrl.Value.StartsWith(ConnectorNearestWebUrl.Value, StringComparison.OrdinalIgnoreCase)
				? ConnectorUrl.Value.Substring(ConnectorNearestWebUrl.Value.Length)
				: ConnectorUrl.Value.ReplaceCaseInsensitive(ConnectorNearestWebUrl.Value, "");
			if (string.IsNullOrEmpty(urlWithoutListIdentifier))
			{
				// Then it's a Web
				return false;
			}
			// Drops the leading separator so the first split element is the list segment.
			urlWithoutListIdentifier = urlWithoutListIdentifier.Remove(0, 1);
			string[] splitUrl = urlWithoutListIdentifier.Split('/');
			if (splitUrl.Length == 1)
			{
				// Subsite list
				return true;
			}

			return splitUrl[0].EqualsCaseInsensitive("Lists");
		}

		/// <summary>
		/// Any argument left out keeps its current value. The URLs pass through SharePoint form, so
		/// they are converted against _rootPart again.
		/// </summary>
		public ConnectorIdentity With(
			SharePointUrl url = null,
			SharePointUrl nearestWebUrl = null,
			ItemType? itemType = null)
		{
			return new ConnectorIdentity(
				_rootPart,
				url ?? SharePointUrl,
				nearestWebUrl ?? SharePointNearestWebUrl,
				itemType ?? ItemType);
		}

		public override string ToString()
		{
			return Id;
		}

		public override bool Equals(object obj)
		{
			var identity = obj as ConnectorIdentity;
			// Gives false for null or a different type, because identity?.Id is then null.
			return Id.Equals(identity?.Id);
		}

		public override int GetHashCode()
		{
			// Hashes the Id with a case-insensitive comparer.
			return Id == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Id);
		}

		/// <summary>
		/// Creates sub identities from root to the parameter. This helps to build RepositoryPath.
		/// </summary>
		public List<ConnectorIdentity> CreateSubPaths(ConnectorIdentity connectorIdentity)
		{
			var subPath = new List<ConnectorIdentity>();
			// The recursion stops at the root and puts it first. Each call below it appends its
			// own identity, so the list runs from the root to the argument.
			if (connectorIdentity.IsRoot)
			{
				subPath.Add(connectorIdentity);
				return subPath;
			}

			subPath = CreateSubPaths(connectorIdentity.GetParentIdentity());
			subPath.Add(connectorIdentity);
			return subPath;
		}
	}
}
