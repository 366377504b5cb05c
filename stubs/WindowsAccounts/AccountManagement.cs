// Stands in for System.DirectoryServices.AccountManagement (Windows users and groups of a domain or
// of this computer), which Mono does not implement: the members the network folder connector calls,
// over the local account database of this computer (/etc/passwd, /etc/group). A user's SID is
// S-1-22-1-<uid> and a group's S-1-22-2-<gid>, as Unix accounts are named in Windows networks. There
// is no domain here: a domain context cannot reach its server.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
	public enum ContextType
	{
		Machine = 0,
		Domain = 1,
		ApplicationDirectory = 2
	}

	public enum IdentityType
	{
		SamAccountName = 0,
		Name = 1,
		UserPrincipalName = 2,
		DistinguishedName = 3,
		Sid = 4,
		Guid = 5
	}

	public class PrincipalOperationException : Exception
	{
		public PrincipalOperationException( string message ) : base( message ) { }
	}

	public class PrincipalServerDownException : PrincipalOperationException
	{
		public PrincipalServerDownException( string message ) : base( message ) { }
	}

	/// <summary>The store principals are read from: this computer's account database.</summary>
	public class PrincipalContext : IDisposable
	{
		internal const string UserSidPrefix = "S-1-22-1-";
		internal const string GroupSidPrefix = "S-1-22-2-";

		public PrincipalContext( ContextType contextType ) : this( contextType, null ) { }

		public PrincipalContext( ContextType contextType, string name )
		{
			if ( contextType != ContextType.Machine )
				throw new PrincipalServerDownException( "The server could not be contacted: " + ( name ?? "(domain)" ) );
			this.ContextType = contextType;
			this.Name = name ?? Environment.MachineName;
		}

		public ContextType ContextType { get; }

		public string Name { get; }

		public void Dispose() { }

		internal const string PasswdFile = "/etc/passwd";
		internal const string GroupFile = "/etc/group";

		internal IEnumerable<UserPrincipal> Users() =>
			Lines( PasswdFile ).Select( f => new UserPrincipal( this, f[ 0 ], int.Parse( f[ 2 ] ), int.Parse( f[ 3 ] ) ) );

		internal IEnumerable<GroupPrincipal> Groups() =>
			Lines( GroupFile ).Select( f => new GroupPrincipal( this, f[ 0 ], int.Parse( f[ 2 ] ),
				f.Length > 3 ? f[ 3 ].Split( new[] { ',' }, StringSplitOptions.RemoveEmptyEntries ) : new string[ 0 ] ) );

		private static IEnumerable<string[]> Lines( string path ) =>
			File.ReadAllLines( path ).Where( l => l.Length > 0 && !l.StartsWith( "#" ) ).Select( l => l.Split( ':' ) ).Where( f => f.Length >= 3 );

		/// <summary>Finds a user or group by SID, by "DOMAIN\name" or by name.</summary>
		internal Principal Find( IdentityType type, string value )
		{
			if ( type == IdentityType.Sid || value.StartsWith( "S-1-", StringComparison.OrdinalIgnoreCase ) )
				return (Principal)Users().FirstOrDefault( u => u.Sid.Value == value ) ?? Groups().FirstOrDefault( g => g.Sid.Value == value );
			var name = value.Contains( "\\" ) ? value.Substring( value.IndexOf( '\\' ) + 1 ) : value;
			return (Principal)Users().FirstOrDefault( u => u.Name == name ) ?? Groups().FirstOrDefault( g => g.Name == name );
		}
	}

	public abstract class Principal : IDisposable
	{
		internal Principal( PrincipalContext context, string name, SecurityIdentifier sid )
		{
			this.Context = context;
			this.Name = name;
			this.Sid = sid;
		}

		public PrincipalContext Context { get; }

		public string Name { get; }

		public string SamAccountName => this.Name;

		public SecurityIdentifier Sid { get; }

		public static Principal FindByIdentity( PrincipalContext context, IdentityType identityType, string identityValue ) =>
			context.Find( identityType, identityValue );

		/// <summary>The groups this principal is a direct member of.</summary>
		public PrincipalSearchResult<Principal> GetGroups() => GetGroups( this.Context );

		public PrincipalSearchResult<Principal> GetGroups( PrincipalContext contextToQuery ) =>
			new PrincipalSearchResult<Principal>( contextToQuery.Groups().Where( g => g.HasMember( this ) ).Cast<Principal>().ToList() );

		public void Dispose() { }
	}

	public class UserPrincipal : Principal
	{
		private readonly int primaryGroup;

		internal UserPrincipal( PrincipalContext context, string name, int uid, int gid )
			: base( context, name, new SecurityIdentifier( PrincipalContext.UserSidPrefix + uid ) )
		{
			this.primaryGroup = gid;
		}

		internal bool IsInPrimaryGroup( int gid ) => this.primaryGroup == gid;

		/// <summary>The user the process runs as.</summary>
		public static UserPrincipal Current
		{
			get
			{
				var context = new PrincipalContext( ContextType.Machine );
				return (UserPrincipal)context.Find( IdentityType.SamAccountName, Environment.UserName );
			}
		}

		public static new UserPrincipal FindByIdentity( PrincipalContext context, string identityValue ) =>
			context.Find( IdentityType.Name, identityValue ) as UserPrincipal;

		public static new UserPrincipal FindByIdentity( PrincipalContext context, IdentityType identityType, string identityValue ) =>
			context.Find( identityType, identityValue ) as UserPrincipal;

		/// <summary>The groups that decide the user's access; local groups do not nest, so these are the direct ones.</summary>
		public PrincipalSearchResult<Principal> GetAuthorizationGroups() => GetGroups();
	}

	public class GroupPrincipal : Principal
	{
		private readonly int gid;
		private readonly string[] memberNames;

		/// <summary>A query filter that matches every group of the context.</summary>
		public GroupPrincipal( PrincipalContext context ) : base( context, null, null ) { }

		internal GroupPrincipal( PrincipalContext context, string name, int gid, string[] memberNames )
			: base( context, name, new SecurityIdentifier( PrincipalContext.GroupSidPrefix + gid ) )
		{
			this.gid = gid;
			this.memberNames = memberNames;
		}

		internal bool HasMember( Principal principal ) =>
			principal is UserPrincipal user && ( user.IsInPrimaryGroup( this.gid ) || this.memberNames.Contains( user.Name ) );

		/// <summary>The users in the group: listed members and those whose primary group it is.</summary>
		public PrincipalSearchResult<Principal> GetMembers() =>
			new PrincipalSearchResult<Principal>( this.Context.Users().Where( this.HasMember ).Cast<Principal>().ToList() );
	}

	public class PrincipalSearcher : IDisposable
	{
		private readonly Principal queryFilter;

		public PrincipalSearcher( Principal queryFilter ) { this.queryFilter = queryFilter; }

		/// <summary>All principals of the filter's kind in its context.</summary>
		public PrincipalSearchResult<Principal> FindAll() =>
			new PrincipalSearchResult<Principal>( this.queryFilter is GroupPrincipal
				? this.queryFilter.Context.Groups().Cast<Principal>().ToList()
				: this.queryFilter.Context.Users().Cast<Principal>().ToList() );

		public void Dispose() { }
	}

	public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
	{
		private readonly List<T> items;

		internal PrincipalSearchResult( List<T> items ) { this.items = items; }

		public IEnumerator<T> GetEnumerator() => this.items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

		public void Dispose() { }
	}
}
