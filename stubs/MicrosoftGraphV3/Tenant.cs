// Stands in for a cloud directory tenant (the directory that the Microsoft Graph and the older
// Azure AD Graph services read): verified and unverified domains, users (guests too), groups with
// nested members, and the application credentials the sign-in service accepts. Kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace InMemoryDirectory
{
	public class TenantDomain
	{
		public string Name { get; set; }
		public bool IsVerified { get; set; }
	}

	public class TenantUser
	{
		public string Id { get; set; }
		public string UserPrincipalName { get; set; }
		public string DisplayName { get; set; }
		public string Mail { get; set; }
		public List<string> OtherMails { get; set; } = new List<string>();
	}

	public class TenantGroup
	{
		public string Id { get; set; }
		public string DisplayName { get; set; }
		/// <summary>Ids of the member users and groups.</summary>
		public List<string> Members { get; set; } = new List<string>();
	}

	public class Tenant
	{
		private static readonly List<Tenant> registered = new List<Tenant>();
		private readonly HashSet<string> issuedTokens = new HashSet<string>();

		/// <summary>The service addresses under which this tenant answers (Graph base URL, Azure AD Graph resource URL).</summary>
		public List<string> Urls { get; set; } = new List<string>();
		public string ClientId { get; set; }
		public string ClientSecret { get; set; }
		public List<TenantDomain> Domains { get; set; } = new List<TenantDomain>();
		public List<TenantUser> Users { get; set; } = new List<TenantUser>();
		public List<TenantGroup> Groups { get; set; } = new List<TenantGroup>();

		public static Tenant FromJson( string json ) => JsonConvert.DeserializeObject<Tenant>( json );

		/// <summary>Makes the tenant answer under its URLs, replacing any tenant registered under the same URLs.</summary>
		public static void Register( Tenant tenant )
		{
			lock( registered )
			{
				registered.RemoveAll( t => t.Urls.Intersect( tenant.Urls, StringComparer.OrdinalIgnoreCase ).Any() );
				registered.Add( tenant );
			}
		}

		/// <summary>Finds the tenant that answers at the address; null when none does.</summary>
		public static Tenant Find( string url )
		{
			lock( registered )
				return registered.LastOrDefault( t => t.Urls.Any( u => url.StartsWith( u.TrimEnd( '/' ), StringComparison.OrdinalIgnoreCase ) ) );
		}

		/// <summary>Issues an access token to an application that presents the tenant's credentials; null otherwise.</summary>
		public string IssueToken( string clientId, string clientSecret )
		{
			if( string.IsNullOrEmpty( clientId ) || clientId != ClientId || clientSecret != ClientSecret )
				return null;
			var token = Convert.ToBase64String( Guid.NewGuid().ToByteArray() );
			lock( issuedTokens )
				issuedTokens.Add( token );
			return token;
		}

		public bool IsIssued( string token )
		{
			lock( issuedTokens )
				return token != null && issuedTokens.Contains( token );
		}

		public TenantUser FindUser( string id ) => Users.FirstOrDefault( u => u.Id == id );
		public TenantGroup FindGroup( string id ) => Groups.FirstOrDefault( g => g.Id == id );
	}
}
