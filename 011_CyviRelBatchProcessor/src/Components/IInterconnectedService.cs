namespace CyviRel.Extensibility.Framework.Applications
{
    /// <summary>
    /// Marks a service whose components other vault applications on the same server call
    /// in-process (for example the metadata extractor components reached by alias).
    /// </summary>
    public interface IInterconnectedService
    {
    }
}
