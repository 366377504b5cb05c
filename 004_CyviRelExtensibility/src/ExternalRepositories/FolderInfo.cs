using System.Linq;
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Information about an existing or new folder.
	/// </summary>
	[Serializable]
	public class FolderInfo
	{
		/// <summary>
		/// Constructs a root folder.
		/// </summary>
		/// <param name="id">Identifier of the root folder.</param>
		/// <param name="iconId">Identifier of the the folder icon. Null if the root folder does not use an icon.</param>
		/// <returns>Folder info for a root folder.</returns>
		public static FolderInfo CreateRootFolder(FolderIdentity id, string iconId = null)
		{
			// The root path is built from the id alone. IsRoot then relies on that path holding
			// exactly one folder.
			var path = RepositoryPath.ToRoot(id);
			// An empty name is allowed for a root because IsValid skips the name check when IsRoot
			// is true.
			return new FolderInfo(id, "", path, iconId, null);
		}

		/// <summary>
		/// Constructs a root folder.
		/// </summary>
		/// <param name="id">Identifier of the root folder.</param>
		/// <param name="iconId">Identifier of the the folder icon. Null if the root folder does not use an icon.</param>
		/// <returns>Folder info for a root folder.</returns>
		public static FolderInfo CreateRootFolder(string id, string iconId = null)
		{
			return FolderInfo.CreateRootFolder(new FolderIdentity(id), iconId);
		}

		/// <summary>
		/// Constructs a plain folder (not an object folder).
		/// </summary>
		/// <param name="path">Path of the folder (to this folder).</param>
		/// <param name="name">Name of the folder.</param>
		/// <param name="iconId">Identifier of the folder icon as it is used in your particular external repository. Used to match the icon with M-Files icon set.</param>
		/// <returns>Folder info representing a plain folder.</returns>
		public static FolderInfo CreatePlainFolder(RepositoryPath path, string name, string iconId = null)
		{
			// The folder's identity is the last folder in the path, so the path must end with this
			// folder. An empty path makes Last throw InvalidOperationException.
			return new FolderInfo(path.Folders.Last(), name, path, iconId, null);
		}

		/// <summary>
		/// Constructs a new object folder for a specific type.
		/// </summary>
		/// <param name="path">Path of the folder (to this folder).</param>
		/// <param name="name">Name of the folder.</param>
		/// <param name="objectType">The <see cref="ExternalObjectType" />.</param>
		/// <param name="iconId">Identifier of the folder icon as it is used in your particular external repository. Used to match the icon with M-Files icon set.</param>
		/// <returns>The folder information for the object folder.</returns>
		public static FolderInfo CreateObjectFolder(RepositoryPath path, string name, string objectType, string iconId)
		{
			// A non-empty objectType makes HasObjectRepresentation true. A null or empty
			// objectType produces what is in effect a plain folder.
			return new FolderInfo(path.Folders.Last(), name, path, iconId, objectType);
		}

		/// <summary>
		/// Private constructor: public interface is provided for more detailed folder types / contents.
		/// </summary>
		/// <param name="id">Identifier of the folder.</param>
		/// <param name="name">Name of the folder.</param>
		/// <param name="path">Path that defines the folder location in the repository.</param>
		/// <param name="iconId">Identifier for the icon to the folder (may be null for a default icon).</param>
		/// <param name="objectType">External type identifier (i.e. class name) if this folder represents an object of the type.</param>
		private FolderInfo(FolderIdentity id, string name, RepositoryPath path, string iconId, string objectType)
		{
			// The path must point at a folder. A path with an Object set throws, and object
			// folders carry their type in ObjectType instead.
			if(path.Object != null)
			{
				throw new ArgumentException("Object must not be specified for path that represents folder.");
			}
			this.Identity = id;
			this.Name = name;
			this.Path = path;
			this.IconId = iconId;
			this.ObjectType = objectType;
		}

		/// <summary>
		/// Textual representation of the folder info.
		/// </summary>
		/// <returns>A string representing the folder info as (<see cref="Identity" />: <see cref="Name" />).</returns>
		public override string ToString()
		{
			// Example: identity id "f1" and name "Docs" give "[f1: Docs]".
			return "[" + this.Identity.Id + ": " + this.Name + "]";
		}

		/// <summary>
		/// The identity of the folder.
		/// </summary>
		public FolderIdentity Identity { get; }

		/// <summary>
		/// Gets the name of the folder information.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// The path of the folder. This contains also the identity of this folder. 
		/// </summary>
		public RepositoryPath Path { get; }

		/// <summary>
		/// Gets the identifier of the folder icon. This uses the icon set defied by <see cref="ExternalRepositoryConfiguration.FolderIcons" />. May be null if a default icon is used.
		/// </summary>
		public string IconId { get; }

		/// <summary>
		/// Whether this represents the root folder in which <see cref="Name"/> is ignored and folder path is empty.
		/// </summary>
		public bool IsRoot { get { return this.Path.Folders.Count == 1 && this.Path.Object == null; } }

		/// <summary>
		/// Whether this represents a folder in which a single object is represented by the folder.
		/// </summary>
		public bool HasObjectRepresentation { get { return !string.IsNullOrEmpty(this.ObjectType); } }

		/// <summary>
		/// The external object type that the folder represents. For object folders you must specify this parameter.
		/// </summary>
		public string ObjectType { get; }

		/// <summary>
		/// Validates the identity.
		/// </summary>
		/// <returns>Whether or not this folder information is a valid.</returns>
		public bool IsValid()
		{
			if(!this.Identity.IsValid())
			{
				// Invalid identity.
				return false;
			}

			// Every folder except a root needs a name with at least one non-whitespace character.
			// IsRoot only looks at the path, so any folder whose path holds a single folder counts
			// as root here.
			if(string.IsNullOrWhiteSpace(this.Name) && !this.IsRoot)
			{
				// Invalid name, but cannot be empty or null except if root.
				return false;
			}

			return true;
		}
	}
}
