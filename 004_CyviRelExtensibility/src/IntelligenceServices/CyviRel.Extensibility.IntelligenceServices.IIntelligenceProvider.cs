namespace CyviRel.Extensibility.IntelligenceServices
{
	using CyviRel.Extensibility.Applications;

	/// <summary>
	/// A component that is able to provide automatic metadata extraction functionality.
	/// </summary>
	public interface IIntelligenceProvider
	{
		/// <summary>
		/// Name of this intelligence channel.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Declaration of this intelligence channel.
		/// </summary>
		/// <remarks>
		/// Services providing automatic metadata extraction are usually providers. The declaration is one thing that defined a provider.
		/// </remarks>
		IntelligenceServiceDeclaration Declaration { get; }


		/// <summary>
		/// Whether this intelligence provider can extract metadata.
		/// </summary>
		bool CanExtractMetadata { get; }

		/// <summary>
		/// Extracts metadata.
		/// </summary>
		/// <param name="operationContext">Current operation context. This request is limited to the are covered by this context.</param>
		/// <param name="request">Extraction request and options.</param>
		/// <returns>Results.</returns>
		MetadataResult ExtractMetadata(IOperationContext operationContext, MetadataRequest request);
	}
}
