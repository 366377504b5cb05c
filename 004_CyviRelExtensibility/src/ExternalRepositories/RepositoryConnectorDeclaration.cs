using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Contains information about the connector.
	/// </summary>
	/// <remarks>The connector implementation an instance of this class is returned by <see cref="IExtensionDeclarationProvider{RepositoryConnectorDeclaration}"/>.</remarks>
	public abstract class RepositoryConnectorDeclaration : CyviRel.Extensibility.Common.ExtensionDeclaration
	{
		/// <summary>
		/// Display name shown in M-Files Admin connection configuration and resource browser.
		/// </summary>
		public abstract string DisplayName { get; }

		/// <summary>
		/// Authentication mode the connector uses to access the external repository.
		/// </summary>
		public abstract ExtensionAuthenticationMode AuthenticationMode { get; }

		/// <summary>
		/// How to handle user-to-user or object ACLs.
		/// </summary>
		public abstract AclOptions AclOptions { get; }

		/// <summary>
		/// How to handle associations between external objects and M-Files user accounts.
		/// </summary>
		public abstract AssociationOptions AssociationOptions { get; }

		/// <summary>
		/// List of defined object types.
		/// </summary>
		public abstract IEnumerable<ObjectTypeDeclaration> ObjectTypes { get; }

		/// <summary>
		/// Indexing options for this connector.
		/// </summary>
		public abstract SearchIndexOptions SearchIndexOptions { get; }

		/// <summary>
		/// Debug options this connector defines.
		/// </summary>
		public abstract DebugOptionsDeclaration DebugOptions { get; }

		/// <summary>
		/// Whether or not to remove invalid credentials from M-Files Admin configuration.
		/// If the callback fails to connect to the external system even with correct credentials, it is considered that the external system is not working.
		/// </summary>
		/// <remarks>Use this with caution; while this is considered to be "safe", there's no guarantee that some users wouldn't want to use invalid settings for some reason. Please provide enough information to allow them to search the log etc.</remarks>
		public abstract bool RemoveInvalidCredentials { get; }

		/// <summary>
		/// Whether or not to indicate in the M-Files client when the user has filled the property with too long value.
		/// </summary>
		/// <remarks>Use this with caution; some users may not be able to edit objects when enabled.</remarks>
		public virtual bool TruncateTooLongTexts => false;

		/// <summary>
		/// Whether to cache sessions between connector instantiations.
		/// </summary>
		/// <remarks>
		/// If this is zero, caching is disabled. Enabling caching can speed up
		/// initialization of new connector instances.
		/// </remarks>
		public virtual int MaxCachedSessionAgeInMinutes => 0;
	}
}
