using System;
using System.IO;
using CyviRel.SynchronizationBridges;
using Xunit;

namespace Sync.Tests
{
	public class BridgeTests
	{
		[Fact]
		public void LoadsAProviderByNameFromTheRegisteredFolder()
		{
			var provider = Server.Load( "CyviRel.Synchronization.Okta" );

			Assert.Equal( "CyviRel.Synchronization.Okta.Synchronization", provider.GetType().FullName );
			// The provider's assembly must come from a folder whose path contains "Bin".
			Assert.Contains( "Bin", provider.GetType().Assembly.Location );
		}

		[Fact]
		public void AnEmptyOrUnknownNameFailsAndKeepsTheLoadedProvider()
		{
			// The bridge is used directly here, so the providers are installed first.
			Server.Install();
			var bridge = new SynchronizationBridge();
			bridge.Load( "CyviRel.Synchronization.LDAP" );
			var loaded = bridge.Synchronization;

			Assert.Throws<ArgumentException>( () => bridge.Load( "" ) );
			Assert.Throws<FileNotFoundException>( () => bridge.Load( "CyviRel.Synchronization.Missing" ) );
			// Neither failed load replaces the provider already loaded.
			Assert.Same( loaded, bridge.Synchronization );
		}
	}
}
