/*
 * Request body that carries a single integer user count.
 */
namespace CyviRel.ServerBackends.Llm.Client
{
    public class InfoRequest
    {
        public int UserCount { get; set; }
    }
}
