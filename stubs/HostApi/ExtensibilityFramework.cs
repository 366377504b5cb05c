// Stands in for the document server's API: the members the extensibility framework reads —
// whether this server is a remote proxy, the owner property of object types, the custom part of
// access control lists and the server attachment interface.
namespace MFilesAPI
{
	public partial class VaultManagementOperations
	{
		/// <summary>This server serves its vaults itself; it is no remote proxy.</summary>
		public virtual bool IsGroundLinkProxy() => false;
	}

	public partial class PropertyDef
	{
		/// <summary>Whether this is the owner property of an object type.</summary>
		public bool ThisIsOwnerPD { get; set; }
	}

	public partial class AccessControlList
	{
		public AccessControlListComponent CustomComponent { get; set; } = new AccessControlListComponent();
	}

	/// <summary>The custom component of an access control list.</summary>
	public partial class AccessControlListComponent
	{
		public bool HasPseudoUsers { get; set; }
	}

	public interface IVaultServerAttachment
	{
		string ServerID { get; }
		bool IsCurrent { get; }
	}

	public partial class VaultServerAttachment : IVaultServerAttachment { }
}
