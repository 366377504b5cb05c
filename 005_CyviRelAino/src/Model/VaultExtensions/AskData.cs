/*
 * Carries the query text that an ask request sends as its data.
 */
namespace CyviRel.Aino.Model.VaultExtensions
{
    public class AskData
    {
        public string Query { get; set; }
    }
}
