using System;
using System.IO;
using System.Linq;
using CyviRel.SynchronizationProviders;
using InMemoryDirectory;
using Xunit;

namespace Sync.Tests
{
	/// <summary>The in-memory tenant of host/Sync/aad-tenant.json and its token endpoint on 127.0.0.1.</summary>
	public class AzureTenant : IDisposable
	{
		/// <summary>
		/// As a class fixture, one tenant and token endpoint serve all tests of the class and are
		/// disposed after them.
		/// </summary>
		public AzureTenant()
		{
			Tenant.Register( Tenant.FromJson( File.ReadAllText( Path.Combine( Server.Root, "host", "Sync", "aad-tenant.json" ) ) ) );
			// Looked up by the same Graph base URL that the settings configure.
			Endpoint = TokenEndpoint.Start( Tenant.Find( "https://graph.contoso.test/v1.0" ) );
		}

		public TokenEndpoint Endpoint { get; }

		public void Dispose() => Endpoint.Dispose();
	}

	public class AzureADTests : IClassFixture<AzureTenant>
	{
		/// <summary>
		/// xUnit creates a new test class instance per test, so each test loads its own provider.
		/// </summary>
		readonly ISynchronization provider = Server.Load( "CyviRel.Synchronization.AzureAD" );
		readonly AzureTenant tenant;

		public AzureADTests( AzureTenant tenant ) { this.tenant = tenant; }

		SynchronizationStringDictionary Settings( params string[] more )
		{
			var settings = Server.Settings(
				"AuthString", tenant.Endpoint.Authority, "TenantName", "contoso", "ClientId", "sync-app", "ClientSecret", "app-secret",
				"MicrosoftGraphAPIBaseUrl", "https://graph.contoso.test/v1.0", "ResourceUrl", "https://aadgraph.contoso.test/",
				"MaxLoginAttempts", "1", "domainmapping", "contoso.com:CONTOSO" );
			// more holds key, value pairs that override or add to the base settings. An odd count
			// throws IndexOutOfRangeException.
			for( int i = 0; i < more.Length; i += 2 )
				settings[ more[ i ] ] = more[ i + 1 ];
			return settings;
		}

		/// <summary>
		/// Unwraps single-exception aggregates recursively so messages compare directly. An
		/// aggregate holding several exceptions is returned as is.
		/// </summary>
		static Exception Unwrapped( Exception e ) => e is AggregateException a && a.InnerExceptions.Count == 1 ? Unwrapped( a.InnerExceptions[ 0 ] ) : e;

		[Fact]
		public void ListsTheVerifiedDomainsWithTheDomainMappingApplied()
		{
			// The mapping replaces the domain name. With an empty mapping the domain is listed
			// unchanged.
			Assert.Equal( new[] { "contoso.onmicrosoft.com", "CONTOSO" }, Server.ToList( provider.GetAllDomains( Settings() ) ) );
			Assert.Equal( new[] { "contoso.onmicrosoft.com", "contoso.com" }, Server.ToList( provider.GetAllDomains( Settings( "domainmapping", "" ) ) ) );
			Assert.Equal( 0, provider.GetOrganizationalUnits( Settings(), "CONTOSO" ).Count );
		}

		[Fact]
		public void ABlankLineInTheDomainMappingIsSkipped()
		{
			Assert.Equal( new[] { "contoso.onmicrosoft.com", "CONTOSO" }, Server.ToList( provider.GetAllDomains( Settings( "domainmapping", "contoso.com:CONTOSO\n\n" ) ) ) );
		}

		[Fact]
		public void ListsGroupsUpToTheMaximumCountAndFlagsTheRest()
		{
			// With pages of 2 and a maximum of 3, the third group comes from the second page and
			// the rest are flagged. A maximum of 7 holds all groups unflagged.
			var some = Server.ToList( provider.GetGroups( Settings( "MicrosoftGraphAPIPageSize", "2" ), "CONTOSO", 3, out var exceeded ) );
			Assert.True( exceeded );
			Assert.Equal( new[] { "CONTOSO\\Engineering", "CONTOSO\\Platform", "CONTOSO\\Oncall" }, some );

			var all = Server.ToList( provider.GetGroups( Settings( "MicrosoftGraphAPIPageSize", "2" ), "CONTOSO", 7, out exceeded ) );
			Assert.False( exceeded );
			Assert.Equal( 7, all.Count );
		}

		[Fact]
		public void ListsDirectOrNestedMembersWithGuestsByTheirOwnAddress()
		{
			// Nested import adds carl and bob. The guest appears by its own address instead of a
			// domain name.
			var nested = Server.ToList( provider.GetGroupMembers( Settings(), "CONTOSO\\Engineering", 0, GroupImportMode.ExternalGroupImportModeDirectAndNestedUsers ) );
			var direct = Server.ToList( provider.GetGroupMembers( Settings(), "CONTOSO\\Engineering", 0, GroupImportMode.ExternalGroupImportModeDirectUsersOnly ) );

			Assert.Equal( new[] { "CONTOSO\\alice", "gina@partner.org", "CONTOSO\\carl", "CONTOSO\\bob" }, nested );
			Assert.Equal( new[] { "CONTOSO\\alice", "gina@partner.org" }, direct );
		}

		[Fact]
		public void GuestsWithoutAnAddressAreSkippedUnlessDetectionIsOff()
		{
			// The Sales guest has no address. It is dropped by default and listed under its tenant
			// name when detection is off.
			var detected = Server.ToList( provider.GetGroupMembers( Settings(), "CONTOSO\\Sales", 0, GroupImportMode.ExternalGroupImportModeDirectUsersOnly ) );
			var plain = Server.ToList( provider.GetGroupMembers( Settings( "DetectExternalAccounts", "False" ), "CONTOSO\\Sales", 0, GroupImportMode.ExternalGroupImportModeDirectUsersOnly ) );

			Assert.Equal( new[] { "CONTOSO\\alice" }, detected );
			Assert.Equal( new[] { "contoso.onmicrosoft.com\\nomail_x.org#EXT#", "CONTOSO\\alice" }, plain );
		}

		[Fact]
		public void AGroupWithMoreMembersThanTheMaximumIsRefused()
		{
			// Nested Engineering has four members, one more than the maximum of 3.
			var e = Unwrapped( Assert.ThrowsAny<Exception>( () => provider.GetGroupMembers( Settings(), "CONTOSO\\Engineering", 3, GroupImportMode.ExternalGroupImportModeDirectAndNestedUsers ) ) );
			Assert.IsType<ApplicationException>( e );
			Assert.Equal( "The group contains more than 3 members.", e.Message );
		}

		[Fact]
		public void GivesAUsersFullNameAndEmailFallingBackToOtherMails()
		{
			provider.GetFullNameAndEmailFromDomain( Settings(), "CONTOSO", "CONTOSO\\bob", out var email, out var fullName );
			Assert.Equal( "bob.brown@example.org", email );
			Assert.Equal( "Bob Brown", fullName );

			provider.GetFullNameAndEmailFromDomain( Settings(), "CONTOSO", "CONTOSO\\alice", out email, out fullName );
			Assert.Equal( "alice@contoso.com", email );
		}

		[Fact]
		public void AMissingOrAmbiguousGroupOrUserIsReported()
		{
			string email, fullName;
			Assert.Equal( "The user 'nobody@contoso.com' was not found.",
				Unwrapped( Assert.ThrowsAny<Exception>( () => provider.GetFullNameAndEmailFromDomain( Settings(), "CONTOSO", "CONTOSO\\nobody", out email, out fullName ) ) ).Message );
			Assert.Equal( "The group 'Engineer' was not found.",
				Unwrapped( Assert.ThrowsAny<Exception>( () => provider.GetGroupMembers( Settings(), "CONTOSO\\Engineer", 0, GroupImportMode.ExternalGroupImportModeDirectUsersOnly ) ) ).Message );
			Assert.Equal( "More than one group with the name 'Twins' was returned.",
				Unwrapped( Assert.ThrowsAny<Exception>( () => provider.GetGroupMembers( Settings(), "CONTOSO\\Twins", 0, GroupImportMode.ExternalGroupImportModeDirectUsersOnly ) ) ).Message );
			// A name without a domain prefix throws ArgumentException directly, not wrapped.
			Assert.Throws<ArgumentException>( () => provider.GetGroupMembers( Settings(), "Engineering", 0, GroupImportMode.ExternalGroupImportModeDirectUsersOnly ) );
		}

		[Fact]
		public void AGroupIsLookedUpOnEveryPageOfTheNameSearch()
		{
			// With pages of 1, each group arrives on its own page, so duplicates and later matches
			// must be found across pages.
			var settings = Settings( "MicrosoftGraphAPIPageSize", "1" );
			Assert.Equal( "More than one group with the name 'Twins' was returned.",
				Unwrapped( Assert.ThrowsAny<Exception>( () => provider.GetGroupMembers( settings, "CONTOSO\\Twins", 0, GroupImportMode.ExternalGroupImportModeDirectUsersOnly ) ) ).Message );
			Assert.Equal( new[] { "CONTOSO\\alice" }, Server.ToList( provider.GetGroupMembers( settings, "CONTOSO\\Engineering Leads", 0, GroupImportMode.ExternalGroupImportModeDirectUsersOnly ) ) );
		}

		[Fact]
		public void TheOlderAzureADGraphGivesTheSameDirectory()
		{
			var settings = Settings( "UseMicrosoftGraphAPI", "false" );

			Assert.Equal( new[] { "contoso.onmicrosoft.com", "CONTOSO" }, Server.ToList( provider.GetAllDomains( settings ) ) );
			// The older API lists groups in another order after the first, and members are sorted
			// into the expected order before comparing.
			var groups = Server.ToList( provider.GetGroups( settings, "CONTOSO", 2, out var exceeded ) );
			Assert.True( exceeded );
			Assert.Equal( new[] { "CONTOSO\\Engineering", "CONTOSO\\Engineering Leads" }, groups );
			Assert.Equal( new[] { "CONTOSO\\alice", "gina@partner.org", "CONTOSO\\carl", "CONTOSO\\bob" },
				Server.ToList( provider.GetGroupMembers( settings, "CONTOSO\\Engineering", 0, GroupImportMode.ExternalGroupImportModeDirectAndNestedUsers ) ).OrderBy( m => m == "CONTOSO\\alice" ? 0 : m == "gina@partner.org" ? 1 : m == "CONTOSO\\carl" ? 2 : 3 ) );
			provider.GetFullNameAndEmailFromDomain( settings, "CONTOSO", "CONTOSO\\bob", out var email, out var fullName );
			Assert.Equal( "bob.brown@example.org", email );
			Assert.Equal( "The user 'nobody@contoso.com' was not found.",
				Unwrapped( Assert.ThrowsAny<Exception>( () => provider.GetFullNameAndEmailFromDomain( settings, "CONTOSO", "CONTOSO\\nobody", out email, out fullName ) ) ).Message );
		}

		[Fact]
		public void AnApplicationWithoutTheTenantsCredentialsGetsNoToken()
		{
			// Another client id, so that no token of the tenant's application is taken from the sign-in library's cache.
			Assert.ThrowsAny<Exception>( () => provider.GetAllDomains( Settings( "ClientId", "unknown-app", "ClientSecret", "wrong" ) ) );
		}
	}
}
