namespace CyviRel.Extensibility.IntelligenceServices
{
	/// <summary>
	/// Base interface of the components an intelligence service is made of.
	/// </summary>
	public interface IIntelligenceComponent
	{
	}
}
