/*
 * Chooses whether a dynamic list filter takes in ancestors, descendants, both or neither.
 */
namespace SolviVio.Configuration.DynamicList
{
	public enum FilterMode
	{
		None,
		Ancestors,
		Descendants,
		AncestorsAndDescendants
	}
}
