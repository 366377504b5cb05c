using System;
using System.Runtime.Serialization;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using SolviVio.Configuration;
using SolviVio.Configuration.JsonAdaptor;
using Xunit;
using Level = SolviVio.Configuration.SecurityAttribute.UserLevel;

namespace Vaf.Tests.Configuration
{
	/// <summary>
	/// Covers both change levels and a password member.
	/// </summary>
	[DataContract]
	public class ConnectionSettings
	{
		[DataMember]
		[Security( ChangeBy = Level.VaultAdmin )]
		public string Server { get; set; }

		[DataMember]
		[Security( ChangeBy = Level.VaultAdmin, IsPassword = true )]
		public string Password { get; set; }

		[DataMember]
		[Security( ChangeBy = Level.SystemAdmin )]
		public string LicenceServer { get; set; }
	}

	/// <summary>
	/// A typed value under SystemAdmin is compared as a whole nested object, not as a plain string.
	/// </summary>
	[DataContract]
	public class ThresholdSettings
	{
		[DataMember]
		[Security( ChangeBy = Level.SystemAdmin )]
		public TypedValueJA Threshold { get; set; }
	}

	public class SecureConfigurationTests
	{
		/// <summary>
		/// Save takes no user level, so every test starts from host1, s3cret and lic1.
		/// </summary>
		private static SecureConfigurationManager<ConnectionSettings> Stored( Vault vault )
		{
			var manager = new SecureConfigurationManager<ConnectionSettings>( "Sample.Secure" );
			manager.Save( vault, "{\"Server\":\"host1\",\"Password\":\"s3cret\",\"LicenceServer\":\"lic1\"}" );
			return manager;
		}

		[Fact]
		public void RedactedTextHidesThePasswordButKeepsTheRest()
		{
			var vault = new Vault();
			var manager = Stored( vault );

			var redacted = JObject.Parse( manager.LoadRedactedText( vault, Level.VaultAdmin ) );

			// Only the password member is masked; the stored value itself is untouched.
			Assert.Equal( "****", (string)redacted[ "Password" ] );
			Assert.Equal( "host1", (string)redacted[ "Server" ] );
			Assert.Equal( "s3cret", manager.Load( vault ).Password );
		}

		[Fact]
		public void SavingRedactedTextKeepsResetsOrReplacesThePassword()
		{
			var vault = new Vault();
			var manager = Stored( vault );

			// The mask "****" and an empty string both keep the stored password, "<reset>" clears
			// it to "", and any other text replaces it.
			var kept = manager.SaveRedactedText( vault, Level.VaultAdmin, "{\"Server\":\"host2\",\"Password\":\"****\",\"LicenceServer\":\"lic1\"}" );
			Assert.Equal( "s3cret", kept.Password );
			Assert.Equal( "host2", manager.Load( vault ).Server );

			manager.SaveRedactedText( vault, Level.VaultAdmin, "{\"Server\":\"host2\",\"Password\":\"\",\"LicenceServer\":\"lic1\"}" );
			Assert.Equal( "s3cret", manager.Load( vault ).Password );

			manager.SaveRedactedText( vault, Level.VaultAdmin, "{\"Server\":\"host2\",\"Password\":\"new\",\"LicenceServer\":\"lic1\"}" );
			Assert.Equal( "new", manager.Load( vault ).Password );

			manager.SaveRedactedText( vault, Level.VaultAdmin, "{\"Server\":\"host2\",\"Password\":\"<reset>\",\"LicenceServer\":\"lic1\"}" );
			Assert.Equal( "", manager.Load( vault ).Password );
		}

		[Fact]
		public void OnlyASystemAdministratorChangesSystemAdministratorFields()
		{
			var vault = new Vault();
			var manager = Stored( vault );

			// A vault administrator changing a SystemAdmin field makes the save throw, and the
			// stored value stays lic1.
			Assert.ThrowsAny<Exception>( () => manager.SaveRedactedText( vault, Level.VaultAdmin, "{\"Server\":\"host1\",\"Password\":\"****\",\"LicenceServer\":\"other\"}" ) );
			Assert.Equal( "lic1", manager.Load( vault ).LicenceServer );

			manager.SaveRedactedText( vault, Level.SystemAdmin, "{\"Server\":\"host1\",\"Password\":\"****\",\"LicenceServer\":\"other\"}" );
			Assert.Equal( "other", manager.Load( vault ).LicenceServer );
		}

		[Fact]
		public void OnlyASystemAdministratorChangesASystemAdministratorTypedValue()
		{
			var vault = new Vault();
			var manager = new SecureConfigurationManager<ThresholdSettings>( "Sample.Threshold" );
			manager.Save( vault, "{\"Threshold\":{\"dataType\":\"integer\",\"value\":{\"integer\":5}}}" );
			var text = manager.LoadRedactedText( vault, Level.VaultAdmin );
			// Saving the unchanged redacted text back as VaultAdmin is accepted; the typed value
			// has to differ before the level check refuses it.
			manager.SaveRedactedText( vault, Level.VaultAdmin, text );

			var changed = JObject.Parse( text );
			// Changing only the nested integer, 5 to 6, counts as a change.
			changed[ "Threshold" ][ "value" ][ "integer" ] = 6;
			Assert.ThrowsAny<Exception>( () => manager.SaveRedactedText( vault, Level.VaultAdmin, changed.ToString() ) );
			Assert.Equal( 5, (int)JObject.Parse( manager.LoadText( vault ) )[ "Threshold" ][ "value" ][ "integer" ] );

			manager.SaveRedactedText( vault, Level.SystemAdmin, changed.ToString() );
			Assert.Equal( 6, (int)JObject.Parse( manager.LoadText( vault ) )[ "Threshold" ][ "value" ][ "integer" ] );
		}

		[Fact]
		public void BrokenStoredTextReachesOnlyTheSystemAdministrator()
		{
			var vault = new Vault();
			var manager = new SecureConfigurationManager<ConnectionSettings>( "Sample.Secure" );
			// Save stores the text as given, so unparsable text can be stored.
			manager.Save( vault, "[ broken" );

			// Unparsable stored text throws for a vault administrator, and a system administrator
			// gets it back verbatim.
			Assert.ThrowsAny<Exception>( () => manager.LoadRedactedText( vault, Level.VaultAdmin ) );
			Assert.Equal( "[ broken", manager.LoadRedactedText( vault, Level.SystemAdmin ) );
		}
	}
}
