/*
 * Callback run after a SchemaGenerator produces the editor for a type.
 */
using System;
using SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration.JsonEditor
{
	public interface IJsonConfEditor
	{
		void OnTypeEditorGenerated(SchemaGenerator generator, Schema schema, Type editorType, object editor);
	}
}
