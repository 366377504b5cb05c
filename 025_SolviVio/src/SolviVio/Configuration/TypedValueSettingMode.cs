/*
 * Ways a typed value can be set, labelled for the JSON editor that extends "ValueEditModeEditor".
 * Numbering starts at 1, so the default value 0 matches no member.
 */
using SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration
{
	[JsonConfEditor(ExtendsEditor = "ValueEditModeEditor")]
	public enum TypedValueSettingMode
	{
		[JsonConfEditor(Label = "Dynamic value")]
		Dynamic = 1,

		[JsonConfEditor(Label = "Static value")]
		Static = 2,

		[JsonConfEditor(Label = "Translatable content")]
		TranslatableContent = 3,

		[JsonConfEditor(Label = "Empty value")]
		SetToNULL = 4
	}
}
