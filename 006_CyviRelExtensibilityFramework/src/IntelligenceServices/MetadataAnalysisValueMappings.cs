using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;

namespace CyviRel.Extensibility.Framework.IntelligenceServices
{
	/// <summary>
	/// Class used to pass mappings to providers
	/// </summary>
#pragma warning restore CS1591
	public class MetadataAnalysisValueMappings : MarshalByRefObject, IMetadataAnalysisValueMappings
	{
		/// <summary>
		/// Value mappings
		/// </summary>
		public IEnumerable<MetadataSuggestionDeclaration> MetadataSuggestionMappings { get; }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="declaration">The metadata suggestion declarations.</param>
		public MetadataAnalysisValueMappings(IEnumerable<MetadataSuggestionDeclaration> declaration)
		{
			// The sequence passed in is stored as given, with no copy or null check. Because the
			// class derives from MarshalByRefObject, providers in another application domain reach
			// it through a proxy.
			this.MetadataSuggestionMappings = declaration;
		}
	}
}
