using System;
using System.Collections.Generic;
using System.Threading;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper;
using Mfiles.SharePoint.Connector.Core.Pools;
using Xunit;

namespace SharePoint.Tests
{
	/// <summary>
	/// The pools of client contexts: one per principal in a connection, each keeping a spare context
	/// built ahead and, for signed-in users, a loop that syncs the user's tokens with the vault.
	/// </summary>
	public class PoolTests
	{
		class Context { }

		/// <summary>Builds contexts; builds after the first wait for the gate. Keeps the tokens given as its storage.</summary>
		class Builder : IClientContextBuilder<Context>
		{
			public int Builds;
			public readonly ManualResetEventSlim Gate = new ManualResetEventSlim( true );
			public IDictionary<string, string> Stored;
			public Context Build()
			{
				// Only the first build returns at once. Every later one blocks while the gate is
				// reset.
				if( Interlocked.Increment( ref this.Builds ) > 1 )
					this.Gate.Wait();
				return new Context();
			}
			/// <summary>
			/// Syncing with the vault is offered only when storage was given.
			/// </summary>
			public bool HasStorageToVaultSyncSupported => this.Stored != null;
			public IDictionary<string, string> GetAuthenticationDataFromStorage() => this.Stored;
			public void UpdatePrincipalAuthorization( IAuthenticationDataAdaptor authenticationData, out bool forcePrincipalPoolCleaning ) => forcePrincipalPoolCleaning = false;
			public ClientContextBuilderInformation GetClientContextBuilderInformation() => new ClientContextBuilderInformation();
		}

		class Updater : IAuthenticationDataUpdater
		{
			public int Retrievals;
			public bool IsInvalid => false;
			public bool UpdateAuthenticationDataToVault( string loginname, IDictionary<string, string> properties ) => true;
			public bool RetrieveAuthenticationDataFromVault( out IAuthenticationDataAdaptor authenticationData )
			{
				Interlocked.Increment( ref this.Retrievals );
				authenticationData = null;
				return false;
			}
			public void UpdateAuthenticationDataStore( IAuthenticationDataStore authenticationDataStore ) { }
		}

		class SignIn : IAuthenticationDataAdaptor
		{
			public string AccessToken => null;
			public string AuthorizationCode => null;
			public string AuthenticationProvider => "Azure AD OAuth";
			public string Password => null;
			public string RefreshToken => null;
			public string Username => null;
			public AuthenticationProperties Properties => new AuthenticationProperties( new Dictionary<string, string>() );
		}

		static readonly TimeSpan Hour = TimeSpan.FromHours( 1 );

		[Fact]
		public void TheSpareContextIsBuiltOnceWhileItsBuildRuns()
		{
			var builder = new Builder();
			builder.Gate.Reset();
			// Four rounds of getting and attaching a context would each want a spare context.
			var pool = new PrincipalPool<Context>( Hour, builder, Hour, c => null, s => new Updater() );
			for( var i = 0; i < 4; i++ )
				pool.MarkAsAttached( pool.GetOrCreatePoolItem() );
			// This waits up to a second for a third build that must not come. Two builds means the
			// first context plus one spare, whose build is still blocked.
			SpinWait.SpinUntil( () => builder.Builds > 2, 1000 );
			Assert.Equal( 2, builder.Builds );
			// The gate is opened before clearing, so the blocked build can end.
			builder.Gate.Set();
			pool.ClearAll();
		}

		[Fact]
		public void ADroppedPrincipalPoolStopsSyncingTokens()
		{
			var updater = new Updater();
			// The second argument is 20 ms. The 200 ms wait below spans ten such periods.
			var connection = new ConnectionPool<Context>( Hour, TimeSpan.FromMilliseconds( 20 ), null );
			// Storage that is not null turns on the token sync loop for this principal.
			connection.GetOrCreatePrincipalPool( "user", _ => new Builder { Stored = new Dictionary<string, string>() }, c => null, s => updater )
				.UpdatePrincipalAuthorization( new SignIn(), null, out _ );
			Assert.True( SpinWait.SpinUntil( () => updater.Retrievals > 0, 2000 ) );
			connection.ClearAll();
			var retrievals = updater.Retrievals;
			Thread.Sleep( 200 );
			// No retrieval may follow ClearAll; the count must stay exactly as it was.
			Assert.Equal( retrievals, updater.Retrievals );
		}

		[Fact]
		public void ASignInWhoseUserCannotBeResolvedStillSucceeds()
		{
			// The storage holds a token the sign-in lacks, so it would be written back for the user.
			var builder = new Builder { Stored = new Dictionary<string, string> { { "RefreshToken", "renewed" } } };
			// User lookup throws here. The sign-in must still complete and report no user.
			var pool = new PrincipalPool<Context>( Hour, builder, Hour, c => throw new InvalidOperationException( "lookup failed" ), s => new Updater() );
			pool.UpdatePrincipalAuthorization( new SignIn(), null, out var user );
			Assert.Null( user );
			pool.Dispose();
		}
	}
}
