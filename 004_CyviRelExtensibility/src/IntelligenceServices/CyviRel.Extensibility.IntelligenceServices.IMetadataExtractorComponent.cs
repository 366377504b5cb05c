namespace CyviRel.Extensibility.IntelligenceServices
{
	using CyviRel.Extensibility.Applications;
	/// <summary>
	/// A component that is able to extract metadata from supplied files.
	/// </summary>
	public interface IMetadataExtractorComponent : IIntelligenceComponent
	{
		/// <summary>
		/// Returns the terminology that should be made available to the extractor component.
		/// </summary>
		/// <param name="operationContext">Current operation context. It limits the used services and is used to get the results back.</param>
		/// <returns>The terminology.</returns>
		Terminologies.ITerminology GetTerminology(IOperationContext operationContext);

		/// <summary>
		/// Extract the requested metadata.
		/// </summary>
		/// <param name="operationContext">Current operation context. This request is limited to the are covered by this context.</param>
		/// <param name="request">Extraction request and options.</param>
		/// <param name="operationOptions">Options that control the action.</param>
		/// <returns>Metadata results.</returns>
		MetadataResult ExtractMetadata(IOperationContext operationContext, MetadataRequest request, OperationOptions operationOptions);
	}
}
