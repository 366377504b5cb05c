using CyviRel.Extensibility.Framework.Applications;

namespace CyviRel.Extensibility.Framework.IntelligenceServices.Declaration
{
    /// <summary>
    /// Configuration of one intelligence component instance; the alias names it for callers.
    /// </summary>
    public interface IIntelligenceComponentConfiguration : IInstanceConfiguration
    {
        string Alias { get; }
    }
}
