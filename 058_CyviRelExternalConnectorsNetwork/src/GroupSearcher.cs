using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// Reads user groups and group memberships from the directory (the domain or this computer).
	/// Groups are identified by their SIDs, as the access rules of the files name them.
	/// </summary>
	internal static class GroupSearcher
	{
		/// <summary>
		/// The groups of a user, asked from the given domain controller.
		/// </summary>
		public static UserMemberships GetGroupsOfUserFromDomainController( ConnectorDiagnostics diagnostics, UserPrincipal user, bool includeNested, string domainController )
		{
			diagnostics.ReportTextWithSensitivity( "Getting groups from a specific domain controller", domainController );
			using ( var context = new PrincipalContext( ContextType.Domain, domainController ) )
			using ( var userOnController = UserPrincipal.FindByIdentity( context, IdentityType.Sid, user.Sid.Value ) )
			{
				if ( userOnController == null )
					throw new ApplicationException( ErrorStrings.NoValidIdentityForUserData );
				return ToMemberships( diagnostics, includeNested ? userOnController.GetAuthorizationGroups() : userOnController.GetGroups() );
			}
		}

		/// <summary>
		/// The groups of a user from the user's own directory: with global catalog replication the
		/// nested (authorization) groups, otherwise the groups the user is a direct member of. For a
		/// local share the groups of this computer the user belongs to are added.
		/// </summary>
		public static UserMemberships GetGroupsOfUserGeneric( ConnectorDiagnostics diagnostics, UserPrincipal user, bool globalCatalogReplication, bool isLocalShare )
		{
			var memberships = ToMemberships( diagnostics, globalCatalogReplication ? user.GetAuthorizationGroups() : user.GetGroups() );
			if ( isLocalShare && user.Context.ContextType != ContextType.Machine )
			{
				using ( var machine = new PrincipalContext( ContextType.Machine ) )
				{
					foreach ( var group in ToMemberships( diagnostics, user.GetGroups( machine ) ).UserGroups )
					{
						if ( !memberships.UserGroups.Any( g => g.Identity.Id == group.Identity.Id ) )
							memberships.UserGroups.Add( group );
					}
				}
			}
			return memberships;
		}

		/// <summary>
		/// All groups of a directory with their members. A group that cannot be read is left out
		/// and its error is added to the messages.
		/// </summary>
		public static IEnumerable<UserGroupData> GetGroupsFromPrincipal( PrincipalContext context, List<string> errorMessages, CancellationToken cancellationToken )
		{
			var result = new List<UserGroupData>();
			using ( var searcher = new PrincipalSearcher( new GroupPrincipal( context ) ) )
			{
				foreach ( var principal in searcher.FindAll() )
				{
					cancellationToken.ThrowIfCancellationRequested();
					using ( var group = (GroupPrincipal)principal )
					{
						try
						{
							var identity = new UserGroupIdentity( group.Sid.Value );
							var data = new UserGroupData( identity )
							{
								UserGroupInfo = new UserGroupInfo( identity, group.Name ?? group.Sid.Value ),
								Members = new UserGroupMembers()
							};
							foreach ( var member in group.GetMembers() )
							{
								if ( member is GroupPrincipal )
									data.Members.Groups.Add( new UserGroupSubject( member.Sid.Value, member.Name ?? member.Sid.Value ) );
								else
									data.Members.Users.Add( new UserSubject( member.Sid.Value, member.Name ?? member.Sid.Value ) );
							}
							result.Add( data );
						}
						catch ( Exception ex )
						{
							errorMessages.Add( $"{ErrorStrings.ErrorInReplicatingGroup} {group.Name}: {ex.Message}" );
						}
					}
				}
			}
			return result;
		}

		private static UserMemberships ToMemberships( ConnectorDiagnostics diagnostics, IEnumerable<Principal> groups )
		{
			var memberships = new UserMemberships();
			foreach ( var group in groups )
			{
				diagnostics.ReportTextWithSensitivity( "Group found", group.Name );
				memberships.UserGroups.Add( new UserGroupSubject( group.Sid.Value, group.Name ?? group.Sid.Value ) );
			}
			return memberships;
		}
	}
}
