using System;
using System.Runtime.Serialization;
using MFilesAPI;
using SolviVio.Configuration;
using Xunit;

namespace Vaf.Tests.Configuration
{
	[DataContract]
	public class StoredSettings
	{
		[DataMember]
		public string Greeting { get; set; }

		[DataMember]
		public int Retries { get; set; }
	}

	public class ConfigurationStorageTests
	{
		[Fact]
		public void SavedConfigurationIsKeptInNamedValueStorageAndLoadsBack()
		{
			var vault = new Vault();
			var storage = new ConfigurationStorageInVault();

			// The default storage writes the settings as JSON under the "configuration" key of
			// MFConfigurationValue in the namespace given.
			storage.Save( vault, new StoredSettings { Greeting = "Hello", Retries = 3 }, "Sample.App" );

			var stored = vault.NamedValueStorageOperations.GetNamedValues( MFNamedValueType.MFConfigurationValue, "Sample.App" );
			Assert.Contains( "\"Greeting\"", (string)stored[ "configuration" ] );
			var loaded = storage.Load<StoredSettings>( vault, "Sample.App" );
			Assert.Equal( "Hello", loaded.Greeting );
			Assert.Equal( 3, loaded.Retries );
		}

		[Fact]
		public void ReadFallsBackOnlyWhileThePrimaryNamespaceIsEmptyAndSavesToThePrimary()
		{
			var vault = new Vault();
			var fallback = new NamedValues();
			fallback[ "configuration" ] = "{\"Greeting\":\"from vault\"}";
			vault.NamedValueStorageOperations.SetNamedValues( MFNamedValueType.MFSystemAdminConfiguration, "Sample.App", fallback );
			// The first type is the primary store and the second is the fallback.
			var storage = new ConfigurationStorageInVault( MFNamedValueType.MFConfigurationValue, MFNamedValueType.MFSystemAdminConfiguration );

			// The primary namespace is empty, so the value is read from the fallback.
			Assert.Equal( "{\"Greeting\":\"from vault\"}", storage.ReadConfigurationData( vault, "Sample.App" ) );

			// Saving writes only to the primary store. From then on reads come from the primary
			// and the fallback text is no longer seen.
			storage.SaveConfigurationData( vault, "Sample.App", "{\"Greeting\":\"own\"}", "configuration" );
			Assert.Equal( "{\"Greeting\":\"own\"}", vault.NamedValueStorageOperations.GetNamedValues( MFNamedValueType.MFConfigurationValue, "Sample.App" )[ "configuration" ] );
			Assert.Equal( "{\"Greeting\":\"own\"}", storage.ReadConfigurationData( vault, "Sample.App" ) );
		}

		[Fact]
		public void MissingOrBrokenConfigurationIsNotLoaded()
		{
			var vault = new Vault();
			var storage = new ConfigurationStorageInVault();

			// With nothing stored, the try-style overload returns false.
			Assert.False( storage.ReadConfigurationData( vault, "Sample.App", "configuration", out var data ) );
			// This overload gives an empty string, not null.
			Assert.Equal( string.Empty, storage.ReadConfigurationData( vault, "Sample.App" ) );
			// Load throws on missing and on unparsable data instead of returning a default object.
			Assert.ThrowsAny<Exception>( () => storage.Load<StoredSettings>( vault, "Sample.App" ) );

			storage.SaveConfigurationData( vault, "Sample.App", "{ not json", "configuration" );
			Assert.ThrowsAny<Exception>( () => storage.Load<StoredSettings>( vault, "Sample.App" ) );
		}
	}
}
