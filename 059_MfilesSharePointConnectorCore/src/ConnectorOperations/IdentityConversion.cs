/*
 * Converts between the repository's Identity types and ConnectorIdentity. Parsing first appends a
 * type code to identities that lack one, then splits on '|', requires exactly three parts, and
 * maps "O" or "F" to an ItemType. In the other direction, a connector identity becomes a
 * FolderIdentity holding its Id, or an ObjectVersionIdentity typed "Folder" or "Document" whose
 * version is the last modified time.
 */
using System;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;
 using CyviRel.Extensibility.ExternalRepositories;

 namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
	public static class IdentityConversion
	{
		public static ConnectorIdentity ToConnectorIdentity(this Identity mfilesIdentity, string rootPart)
		{
			var identity = EnsureBackwardsCompatibility(mfilesIdentity);
			string[] identityParts = identity.Split(ConnectorIdentity.Delimiter);

			// A URL part that contains '|' would give more than three parts and is rejected here.
			if (identityParts.Length != 3)
			{
				throw new ArgumentException(
					$"The identity {identity} is invalid. It must contain exactly three identity parts.");
			}

			var itemUrl = new ConnectorUrl(identityParts[0]);
			var nearestWebUrl = new ConnectorUrl(identityParts[1]);
			ItemType itemType = GetItemType(identityParts[2]);

			return new ConnectorIdentity(rootPart, itemUrl, nearestWebUrl, itemType);
		}

		/// <summary>
		/// Appends the item type part to identities that were created without it.
		/// </summary>
		private static string EnsureBackwardsCompatibility(Identity mfilesIdentity)
		{
			// An Id that already ends in "|O" or "|F", in any letter case, is treated as carrying
			// a type part.
			bool isObjectIdentity = mfilesIdentity.Id.EndsWith($"{ConnectorIdentity.Delimiter}O", StringComparison.OrdinalIgnoreCase);
			bool isFolderIdentity = mfilesIdentity.Id.EndsWith($"{ConnectorIdentity.Delimiter}F", StringComparison.OrdinalIgnoreCase);

			bool isCompatibleVersion = isObjectIdentity || isFolderIdentity;
			if (isCompatibleVersion)
			{
				return mfilesIdentity.Id;
			}

			Type ident = mfilesIdentity.GetType();

			string itemTypeIdentifier = "O";

			// This is an exact type comparison, so only FolderIdentity itself gets "F". Every
			// other identity type gets "O".
			if (ident == typeof(FolderIdentity))
			{
				itemTypeIdentifier = "F";
			}

			// For example, Id "a|b" on a FolderIdentity becomes "a|b|F".
			return $"{mfilesIdentity.Id}{ConnectorIdentity.Delimiter}{itemTypeIdentifier}";
		}

		public static FolderIdentity AsFolderIdentity(this ConnectorIdentity connectorIdentity)
		{
			return new FolderIdentity(connectorIdentity.Id);
		}

		public static ObjectVersionIdentity AsObjectVersionIdentity(this ConnectorIdentity connectorIdentity, DateTime lastModified)
		{
			return new ObjectVersionIdentity(
				connectorIdentity.ItemType == ItemType.Folder ? "Folder" : "Document",
				connectorIdentity.Id,
				lastModified);
		}

		private static ItemType GetItemType(string itemTypeIdentifier)
		{
			// The match is case-sensitive and accepts only uppercase "O" and "F". Any other value
			// throws.
			switch (itemTypeIdentifier)
			{
				case "O":
					return ItemType.Object;
				case "F":
					return ItemType.Folder;
				default:
					throw new ArgumentOutOfRangeException($"Item type {itemTypeIdentifier} is not valid.");
			}
		}
	}
}
