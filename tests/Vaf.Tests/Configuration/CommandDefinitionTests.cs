using System;
using Newtonsoft.Json;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Client;
using SolviVio.Configuration.Interfaces.Domain;
using Xunit;

namespace Vaf.Tests.Configuration
{
	public class CommandDefinitionTests
	{
		[Fact]
		public void ACommandKeepsItsExtensionMethodSourceThroughJson()
		{
			var command = new ConfigurationDomainCommand
			{
				ID = "cmdRefresh",
				DisplayName = "Refresh",
				ExtensionMethod = new MethodSourceDefinition( new VaultExtensionMethodSource
				{
					Read = new VaultExtensionMethodCall { Method = "Sample.Refresh", Params = new object[] { "all" } }
				} )
			};

			var json = JsonConvert.SerializeObject( command );
			Assert.Contains( "\"sourceType\":\"VaultExtensionMethod\"", json );

			// Reading needs SourceJsonConverter so that the concrete source type is chosen from
			// "sourceType".
			var back = JsonConvert.DeserializeObject<ConfigurationDomainCommand>( json, new SourceJsonConverter() );
			var source = Assert.IsType<VaultExtensionMethodSource>( back.ExtensionMethod.Source );
			Assert.Equal( "Sample.Refresh", source.Read.Method );
			Assert.Equal( "VaultExtensionMethod", back.ExtensionMethod.SourceType );
		}

		[Fact]
		public void AMethodDefinitionTakesOnlyMethodSources()
		{
			// A source that is not a method source is refused whether it comes through the
			// property or the constructor, and so is null.
			Assert.Throws<ArgumentException>( () => new MethodSourceDefinition { Source = new NamedValueKeySource() } );
			Assert.Throws<ArgumentException>( () => new MethodSourceDefinition( null ) );
			// An unknown "sourceType" fails with JsonException rather than giving an empty source.
			Assert.Throws<JsonException>( () => JsonConvert.DeserializeObject<MethodSourceDefinition>( "{\"sourceType\":\"Unknown\",\"source\":{}}", new SourceJsonConverter() ) );
		}
	}
}
