// Stands in for an Okta organisation (the service behind the Okta SDK): its users, its groups
// (native, built-in and application groups with profile attributes and members) and the service
// application allowed to read them. Kept in memory, registered under the organisation's URL.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace InMemoryOkta
{
	public class OrgUser
	{
		public string Id { get; set; }
		public string Login { get; set; }
		public string Email { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
	}

	public class OrgGroup
	{
		public string Id { get; set; }
		/// <summary>OKTA_GROUP, APP_GROUP or BUILT_IN.</summary>
		public string Type { get; set; }
		public string Name { get; set; }
		/// <summary>Further profile attributes (for application groups, e.g. windowsDomainQualifiedName).</summary>
		public Dictionary<string, object> Attributes { get; set; } = new Dictionary<string, object>();
		/// <summary>Ids of the member users.</summary>
		public List<string> Members { get; set; } = new List<string>();
	}

	public class Organization
	{
		private static readonly List<Organization> registered = new List<Organization>();

		public string Url { get; set; }
		/// <summary>The client id of the service application allowed to read the organisation.</summary>
		public string ClientId { get; set; }
		public List<OrgUser> Users { get; set; } = new List<OrgUser>();
		public List<OrgGroup> Groups { get; set; } = new List<OrgGroup>();

		public static Organization FromJson( string json ) => JsonConvert.DeserializeObject<Organization>( json );

		public static void Register( Organization organization )
		{
			lock( registered )
			{
				registered.RemoveAll( o => string.Equals( o.Url.TrimEnd( '/' ), organization.Url.TrimEnd( '/' ), StringComparison.OrdinalIgnoreCase ) );
				registered.Add( organization );
			}
		}

		public static Organization Find( string url )
		{
			lock( registered )
				return registered.FirstOrDefault( o => string.Equals( o.Url.TrimEnd( '/' ), ( url ?? "" ).TrimEnd( '/' ), StringComparison.OrdinalIgnoreCase ) );
		}
	}
}
