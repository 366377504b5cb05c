/*
 * Marks a search hit as an ordinary result or an answer.
 */
namespace CyviRel.SemanticIndexing.Models
{
    public enum ResultType
    {
        Result,
        Answer
    }
}
