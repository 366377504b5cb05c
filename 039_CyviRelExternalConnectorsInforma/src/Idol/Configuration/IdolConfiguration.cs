// The information extractor vault application's configuration (the model another application
// reads): custom regular-expression mappings and the built-in grammar files grouped by
// target term, with the application's default configuration.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.ExternalConnectors.InformationExtractor.Shared.Idol.Configuration
{
	/// <summary>A custom mapping: regular expressions (with a "value" group) that yield the target term.</summary>
	[DataContract]
	public class CustomMapping
	{
		[DataMember] public string TargetName { get; set; }
		[DataMember] public bool Enabled { get; set; }
		[DataMember] public string DocumentContentPattern { get; set; }
		[DataMember] public string FilePathPattern { get; set; }
		[DataMember] public string FilenamePattern { get; set; }
	}

	/// <summary>One built-in grammar entity.</summary>
	[DataContract]
	public class GrammarFileMapping
	{
		[DataMember] public string EntityID { get; set; }
		[DataMember] public bool Enabled { get; set; } = true;
	}

	/// <summary>The grammar entities that yield one target term.</summary>
	[DataContract]
	public class GrammarFileMappingGroup
	{
		[DataMember] public string TargetName { get; set; }
		[DataMember] public List<GrammarFileMapping> GrammarFileMappings { get; set; } = new List<GrammarFileMapping>();
	}

	[DataContract]
	public class IdolConfiguration
	{
		[DataMember] public List<CustomMapping> CustomMappings { get; set; } = new List<CustomMapping>();
		[DataMember] public List<GrammarFileMappingGroup> GrammarFileMappingGroups { get; set; } = new List<GrammarFileMappingGroup>();

		/// <summary>National identification number grammars of the countries the extractor supports.</summary>
		private static readonly string[] NinCountries = { "au", "ca", "ch", "de", "fi", "fr", "gb", "no", "se", "us" };

		/// <summary>
		/// The application's default configuration (JSON of the service configuration): every
		/// built-in grammar enabled, no custom mappings.
		/// </summary>
		public static string GetDefaultConfiguration()
		{
			var configuration = new IdolConfiguration();
			configuration.GrammarFileMappingGroups.Add( new GrammarFileMappingGroup
			{
				TargetName = "Code/NationalIdentificationNumber",
				GrammarFileMappings = NinCountries.Select( c => new GrammarFileMapping { EntityID = "code/nin/builtin/" + c } ).ToList()
			} );
			foreach( var target in new[] { "Number/Ibandn", "Number/Ibands", "Number/CreditCard" } )
				configuration.GrammarFileMappingGroups.Add( new GrammarFileMappingGroup
				{
					TargetName = target,
					GrammarFileMappings = { new GrammarFileMapping { EntityID = target.ToLowerInvariant() + "/builtin" } }
				} );
			return new JObject { [ "customConfiguration" ] = JObject.FromObject( configuration ) }.ToString( Formatting.None );
		}
	}
}
