using System;
using CyviRel.AuthenticationProviders.AuthenticationBridges;
using Xunit;

namespace Auth.Tests
{
	public class BridgeTests
	{
		[Fact]
		public void EmptyNameLoadsTheDefaultProviderAndANameLoadsThatPlugIn()
		{
			// An empty name loads the Core client and server roles.
			var bridge = Support.Load("");
			Assert.Equal("CyviRel.AuthenticationProviders.Core.ClientAuthenticationCore", bridge.ClientRole.GetType().FullName);
			Assert.Equal("CyviRel.AuthenticationProviders.Core.ServerAuthenticationCore", bridge.ServerRole.GetType().FullName);

			// Loading again on the same bridge replaces both roles.
			bridge.Load("CyviRel.AuthenticationProviders.LDAP");
			Assert.Equal("CyviRel.AuthenticationProviders.LDAP.ClientAuthenticationCore", bridge.ClientRole.GetType().FullName);
			Assert.Equal("CyviRel.AuthenticationProviders.LDAP.ServerAuthenticationCore", bridge.ServerRole.GetType().FullName);
			bridge.Close();
		}

		/// <summary>
		/// Names containing separators, "..", or spaces must be rejected with ArgumentException
		/// before anything is loaded.
		/// </summary>
		[Theory]
		[InlineData("../CyviRel.AuthenticationProviders.LDAP")]
		[InlineData("CyviRel.AuthenticationProviders.LDAP.dll\\..\\x")]
		[InlineData("/tmp/evil")]
		[InlineData("name with spaces")]
		public void NamesOutsideLettersDigitsAndDotsAreRefusedAndTheLoadedRolesStay(string name)
		{
			var bridge = Support.Load("CyviRel.AuthenticationProviders.Basic");
			var client = bridge.ClientRole;
			Assert.Throws<ArgumentException>(() => bridge.Load(name));
			Assert.Same(client, bridge.ClientRole);
		}

		[Fact]
		public void AMissingPlugInFailsAndKeepsThePreviousRoles()
		{
			var bridge = Support.Load("");
			var server = bridge.ServerRole;
			// A valid name with no plug-in behind it throws an IOException-derived exception and
			// keeps the roles from the previous load.
			Assert.ThrowsAny<System.IO.IOException>(() => bridge.Load("NoSuchPlugIn"));
			Assert.Same(server, bridge.ServerRole);
		}
	}
}
