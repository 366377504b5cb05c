/*
 * Attributes that can supply extra options for the JSON configuration editor.
 */
namespace SolviVio.Configuration
{
	public interface IJsonConfEditorAttr
	{
		bool HasOptions();

		object GetOptions();
	}
}
