/*
 * Obsolete enum of term mapping modes, labelled for the JSON editor and tagged with ExtendsEditor
 * "TermMode". NotMapped is 0.
 */
using System;
using SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration.IntelligenceServices
{
    [Obsolete("Moved to CyviRel.Extensibility.Framework.dll. This enum will be removed.")]
    [JsonConfEditor(ExtendsEditor = "TermMode")]
    public enum TermMode
	{
		[JsonConfEditor(Label = "No mapping")]
		NotMapped = 0,

		[JsonConfEditor(Label = "Specific property")]
		SpecificPropertyMode = 1,

		[JsonConfEditor(Label = "Any property")]
		AnyPropertyMode = 2
	}
}
