using System;
using System.Diagnostics;
using System.IO;
using CyviRel.SynchronizationProviders;
using Xunit;

namespace Sync.Tests
{
	/// <summary>Starts the test directory (stubs/Ldap/start.sh: slapd on 127.0.0.1, a second call finds it running).</summary>
	public class LdapDirectory
	{
		/// <summary>
		/// xUnit builds this fixture once for the LdapTests class. start.sh must exit 0 even when
		/// slapd is already running, or every test in the class fails here.
		/// </summary>
		public LdapDirectory()
		{
			// The script path is relative, so the working directory has to be the repository root.
			var start = Process.Start( new ProcessStartInfo( "bash", "stubs/Ldap/start.sh" ) { WorkingDirectory = Server.Root, UseShellExecute = false } );
			start.WaitForExit();
			Assert.Equal( 0, start.ExitCode );
		}
	}

	public class LdapTests : IClassFixture<LdapDirectory>
	{
		/// <summary>
		/// Names take the form "domain\DN": the domain before the backslash and the distinguished
		/// name after it.
		/// </summary>
		const string Groups = "example.test\\ou=groups,ou=sync,dc=example,dc=test";
		readonly ISynchronization provider = Server.Load( "CyviRel.Synchronization.LDAP" );

		// Binds anonymously: after a bind with a password, Mono's LDAP client sends an unbind on Dispose, and its
		// reader thread, ended by the server closing the connection, can null the thread that Dispose then aborts.
		static SynchronizationStringDictionary Settings( params string[] more )
		{
			var settings = Server.Settings(
				"LdapHost", "127.0.0.1", "LdapPort", Environment.GetEnvironmentVariable( "LDAP_PORT" ) ?? "3389",
				"LdapDC", "dc=example,dc=test", "LdapAuthType", "0",
				"LdapGroupPropertyValue", "groupOfNames", "MaxLoginAttempts", "1" );
			// Extra arguments are name/value pairs that override the defaults. An odd count throws
			// IndexOutOfRangeException on the last name.
			for( int i = 0; i < more.Length; i += 2 )
				settings[ more[ i ] ] = more[ i + 1 ];
			return settings;
		}

		[Fact]
		public void ListsTheDomainsOfTheConfiguredBaseNames()
		{
			Assert.Equal( new[] { "example.test" }, Server.ToList( provider.GetAllDomains( Settings() ) ) );
			// LdapDC holds base names split by ';', and each one gives one domain. Here
			// "dc=example,dc=test" gives "example.test", "ou=x,o=Acme" gives "o=Acme" and "c=FI"
			// gives "c=FI".
			Assert.Equal( new[] { "example.test", "o=Acme", "c=FI" },
				Server.ToList( provider.GetAllDomains( Settings( "LdapDC", "dc=example,dc=test;ou=x,o=Acme;c=FI" ) ) ) );
		}

		[Fact]
		public void ListsTheOrganizationalUnitsOfADomain()
		{
			var units = Server.ToList( provider.GetOrganizationalUnits( Settings(), "example.test" ) );

			Assert.Contains( "example.test\\ou=people,ou=sync,dc=example,dc=test", units );
			Assert.Contains( "example.test\\ou=emea,ou=sales,ou=sync,dc=example,dc=test", units );
		}

		[Fact]
		public void ListsGroupsAndFlagsTheMaximumCountButReturnsThemAll()
		{
			// A maximum of 1 with two groups present sets exceeded, but both groups still come
			// back.
			var groups = Server.ToList( provider.GetGroups( Settings(), Groups, 1, out var exceeded ) );

			Assert.True( exceeded );
			Assert.Equal( 2, groups.Count );
			Assert.Contains( "example.test\\cn=engineers,ou=groups,ou=sync,dc=example,dc=test", groups );

			// With a maximum equal to the count, exceeded stays false, so the flag means "more
			// than", not "at least".
			provider.GetGroups( Settings(), Groups, 2, out exceeded );
			Assert.False( exceeded );
			// LdapGroupPropertyValue selects the objectClass of group entries. With posixGroup
			// only staff qualifies.
			var posix = Server.ToList( provider.GetGroups( Settings( "LdapGroupPropertyValue", "posixGroup" ), Groups, 5, out exceeded ) );
			Assert.Equal( new[] { "example.test\\cn=staff,ou=groups,ou=sync,dc=example,dc=test" }, posix );
		}

		[Fact]
		public void ListsTheMembersOfAGroupEntry()
		{
			// A maximum of 0 sets no bound here: both members come back.
			var members = provider.GetGroupMembers( Settings(), "example.test\\cn=engineers,ou=groups,ou=sync,dc=example,dc=test", 0, GroupImportMode.ExternalGroupImportModeDirectAndNestedUsers );
			Assert.Equal( new[] { "example.test\\alice", "example.test\\bob" }, Server.ToList( members ) );

			// memberUid holds bare user names rather than DNs, yet the result carries the same
			// domain-prefixed names.
			var uids = provider.GetGroupMembers( Settings( "LdapGroupsContainMembersAttribute", "memberUid" ), "example.test\\cn=staff,ou=groups,ou=sync,dc=example,dc=test", 0, GroupImportMode.ExternalGroupImportModeDirectUsersOnly );
			Assert.Equal( new[] { "example.test\\alice", "example.test\\bob" }, Server.ToList( uids ) );
		}

		[Fact]
		public void GroupsThatContainTheirMembersGiveNestedUsersOnlyInNestedMode()
		{
			// With LdapGroupsContainMembers an organizational unit acts as the group, and the
			// entries under it are its members.
			var settings = Settings( "LdapGroupsContainMembers", "true" );
			const string sales = "example.test\\ou=sales,ou=sync,dc=example,dc=test";

			var nested = Server.ToList( provider.GetGroupMembers( settings, sales, 0, GroupImportMode.ExternalGroupImportModeDirectAndNestedUsers ) );
			var direct = Server.ToList( provider.GetGroupMembers( settings, sales, 0, GroupImportMode.ExternalGroupImportModeDirectUsersOnly ) );

			// The order of members is not fixed, so both lists are sorted before comparing. erin
			// is given only in nested mode.
			Assert.Equal( new[] { "example.test\\dave", "example.test\\erin", "example.test\\twin" }, nested.ToArray().OrderBy() );
			Assert.Equal( new[] { "example.test\\dave", "example.test\\twin" }, direct.ToArray().OrderBy() );
		}

		[Fact]
		public void AGroupWithMoreMembersThanTheMaximumIsRefused()
		{
			// Going over the maximum throws instead of truncating, unlike GetGroups.
			var e = Assert.Throws<ApplicationException>( () => provider.GetGroupMembers( Settings(), "example.test\\cn=engineers,ou=groups,ou=sync,dc=example,dc=test", 1, GroupImportMode.ExternalGroupImportModeDirectAndNestedUsers ) );
			Assert.Equal( "The group contains more than 1 members.", e.Message );
			// A group name without a "domain\" part is refused.
			Assert.Throws<ArgumentException>( () => provider.GetGroupMembers( Settings(), "engineers", 0, GroupImportMode.ExternalGroupImportModeDirectAndNestedUsers ) );
		}

		[Fact]
		public void GivesAUsersFullNameAndEmail()
		{
			provider.GetFullNameAndEmailFromDomain( Settings(), "example.test", "example.test\\alice", out var email, out var fullName );

			Assert.Equal( "alice.archer@example.test", email );
			Assert.Equal( "Alice Archer", fullName );
		}

		[Fact]
		public void AMissingOrAmbiguousUserIsReported()
		{
			string email, fullName;
			var missing = Assert.Throws<ApplicationException>( () => provider.GetFullNameAndEmailFromDomain( Settings(), "example.test", "nobody", out email, out fullName ) );
			// The message embeds host, port and base DN, so the port fallback must match the one
			// in Settings.
			Assert.Equal( "No User found with uid=nobody at LDAP://127.0.0.1:" + ( Environment.GetEnvironmentVariable( "LDAP_PORT" ) ?? "3389" ) + "/dc=example,dc=test.", missing.Message );

			var twice = Assert.Throws<ApplicationException>( () => provider.GetFullNameAndEmailFromDomain( Settings(), "example.test", "twin", out email, out fullName ) );
			// twin exists as two entries. Only the start of the message is fixed.
			Assert.StartsWith( "Found 2 accounts", twice.Message );
			Assert.Throws<ArgumentException>( () => provider.GetFullNameAndEmailFromDomain( Settings(), "", "alice", out email, out fullName ) );
		}
	}

	static class Sorting
	{
		/// <summary>
		/// Sorts in place and returns the same array. Ordinal comparison keeps the result
		/// independent of culture.
		/// </summary>
		public static string[] OrderBy( this string[] items )
		{
			Array.Sort( items, StringComparer.Ordinal );
			return items;
		}
	}
}
