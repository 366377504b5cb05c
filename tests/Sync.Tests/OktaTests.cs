using System;
using System.IO;
using CyviRel.SynchronizationProviders;
using InMemoryOkta;
using Xunit;

namespace Sync.Tests
{
	public class OktaTests
	{
		readonly ISynchronization provider = Server.Load( "CyviRel.Synchronization.Okta" );

		/// <summary>
		/// xUnit constructs this class once per test, so the organization is registered again
		/// before every test.
		/// </summary>
		public OktaTests()
		{
			Organization.Register( Organization.FromJson( File.ReadAllText( Path.Combine( Server.Root, "host", "Sync", "okta-org.json" ) ) ) );
		}

		static SynchronizationStringDictionary Settings( params string[] more )
		{
			// The blank entry in "CORP, ,OTHER" is skipped. CORP is shown as ACME through
			// OktaGroupDomainMapping, and corp.acme.com users are shown as ACME through
			// OktaUserDomainMapping.
			var settings = Server.Settings(
				"OktaTenant", "https://acme.okta.test", "OktaClientId", "0oa-sync-app", "OktaPrivateKey", "{\"kty\":\"RSA\",\"kid\":\"sync\"}",
				"OktaDomains", "CORP, ,OTHER", "OktaGroupDomainMapping", "CORP:ACME", "OktaUserDomainMapping", "corp.acme.com:ACME" );
			for( int i = 0; i < more.Length; i += 2 )
				settings[ more[ i ] ] = more[ i + 1 ];
			return settings;
		}

		[Fact]
		public void ListsTheConfiguredDomainsAndTheTenantWithTheMappingApplied()
		{
			// Configured domains come first, with the mapping applied and blanks dropped. The
			// tenant's host name comes last.
			Assert.Equal( new[] { "ACME", "OTHER", "acme.okta.test" }, Server.ToList( provider.GetAllDomains( Settings() ) ) );
			Assert.Equal( 0, provider.GetOrganizationalUnits( Settings(), "ACME" ).Count );
		}

		[Fact]
		public void ListsApplicationGroupsOfADomainAndNativeGroupsOfTheTenant()
		{
			// Groups asked for under ACME come back under the unmapped domain name CORP.
			Assert.Equal( new[] { "CORP\\Finance", "CORP\\Sales" }, Server.ToList( provider.GetGroups( Settings(), "ACME", 10, out var exceeded ) ) );
			Assert.False( exceeded );
			Assert.Equal( new[] { "acme.okta.test\\Everyone", "acme.okta.test\\Engineers" }, Server.ToList( provider.GetGroups( Settings(), "acme.okta.test", 10, out exceeded ) ) );
			// Unlike LDAP, a maximum of 1 truncates the list to the first group.
			Assert.Equal( new[] { "acme.okta.test\\Everyone" }, Server.ToList( provider.GetGroups( Settings(), "acme.okta.test", 1, out exceeded ) ) );
			// With OktaGroupNameAttribute, names come from that profile attribute under the mapped
			// domain ACME. Duplicate names are kept.
			Assert.Equal( new[] { "ACME\\Finance", "ACME\\Sales", "ACME\\Sales", "ACME\\Okta Administrators" },
				Server.ToList( provider.GetGroups( Settings( "OktaGroupNameAttribute", "M-Files.Profile.Name" ), "ACME", 10, out exceeded ) ) );
		}

		[Fact]
		public void FlagsATenantWithMoreGroupsThanTheMaximumCount()
		{
			Assert.Equal( new[] { "acme.okta.test\\Everyone" }, Server.ToList( provider.GetGroups( Settings(), "acme.okta.test", 1, out var exceeded ) ) );
			Assert.True( exceeded );
		}

		[Fact]
		public void ABlankLineInTheDomainMappingIsSkipped()
		{
			// The leading newline gives an empty mapping line, which must not break the CORP:ACME
			// line after it.
			Assert.Equal( new[] { "CORP\\Finance", "CORP\\Sales" }, Server.ToList( provider.GetGroups( Settings( "OktaGroupDomainMapping", "\nCORP:ACME" ), "ACME", 10, out var exceeded ) ) );
		}

		[Fact]
		public void ANativeGroupNameIsMatchedWholeNotByItsBeginning()
		{
			// "Engineer" is a prefix of the existing "Engineers" and must not match it.
			var e = Assert.Throws<ApplicationException>( () => provider.GetGroupMembers( Settings(), "acme.okta.test\\Engineer", 10, GroupImportMode.ExternalGroupImportModeDirectAndNestedUsers ) );
			Assert.Equal( "Group 'Engineer' (Engineer) was not found.", e.Message );
		}

		[Fact]
		public void ListsTheMembersOfAGroupWithUserDomainsMapped()
		{
			// Member domains go through OktaUserDomainMapping; a user domain without a mapping
			// keeps its own name.
			Assert.Equal( new[] { "acme.com\\alice", "ACME\\carol" },
				Server.ToList( provider.GetGroupMembers( Settings(), "ACME\\Sales", 10, GroupImportMode.ExternalGroupImportModeDirectAndNestedUsers ) ) );
			Assert.Equal( new[] { "acme.com\\alice", "ACME\\bob" },
				Server.ToList( provider.GetGroupMembers( Settings(), "acme.okta.test\\Engineers", 10, GroupImportMode.ExternalGroupImportModeDirectAndNestedUsers ) ) );
			// OktaMaxUserCountFromGroup cuts the member list short without throwing.
			Assert.Equal( new[] { "acme.com\\alice" },
				Server.ToList( provider.GetGroupMembers( Settings( "OktaMaxUserCountFromGroup", "1" ), "ACME\\Sales", 10, GroupImportMode.ExternalGroupImportModeDirectAndNestedUsers ) ) );
		}

		[Fact]
		public void GivesAUsersFullNameAndEmail()
		{
			provider.GetFullNameAndEmailFromDomain( Settings(), "ACME", "ACME\\bob", out var email, out var fullName );

			Assert.Equal( "bob.berg@acme.com", email );
			Assert.Equal( "Bob Berg", fullName );
		}

		[Fact]
		public void AMissingGroupThrowsAndAMissingOrAmbiguousUserGivesNoName()
		{
			var e = Assert.Throws<ApplicationException>( () => provider.GetGroupMembers( Settings(), "ACME\\Nothing", 10, GroupImportMode.ExternalGroupImportModeDirectAndNestedUsers ) );
			// The message gives the name asked for and, in parentheses, the unmapped domain it was
			// looked up under.
			Assert.Equal( "Group 'Nothing' (CORP\\Nothing) was not found.", e.Message );

			// A missing or duplicated user leaves both outputs null instead of throwing, unlike
			// LDAP.
			provider.GetFullNameAndEmailFromDomain( Settings(), "ACME", "ACME\\nobody", out var email, out var fullName );
			Assert.Null( email );
			Assert.Null( fullName );
			provider.GetFullNameAndEmailFromDomain( Settings(), "acme.com", "acme.com\\dup", out email, out fullName );
			Assert.Null( email );
		}

		[Fact]
		public void AnUnknownClientIsRefused()
		{
			Assert.Throws<ApplicationException>( () => provider.GetGroups( Settings( "OktaClientId", "someone-else" ), "ACME", 10, out var exceeded ) );
		}
	}
}
