namespace CyviRel.Extensibility.IntelligenceServices
{
	using System.Collections.Generic;
	using CyviRel.Extensibility.Applications;
	using System.Diagnostics.CodeAnalysis;

	/// <summary>
	/// A service that is able to provide automatic metadata extraction channels ("intelligence providers").
	/// </summary>
	public interface IIntelligenceService
		: IService
	{
		/// <summary>
		/// Returns the available/configured metadata provider instances.
		/// </summary>
		/// <returns>Enumerated list of providers.</returns>
		IEnumerable<string> GetConfiguredInstances();

		/// <summary>
		/// Tests whether the provider is configured and can be expetected to answer to requests.
		/// </summary>
		/// <param name="operationContext">Current operation context.</param>
		/// <param name="providerId">Provider to test</param>
		/// <returns>True if provider is available, False if not.</returns>
		bool IsProviderEnabled(IOperationContext operationContext, string providerId);

		/// <summary>
		/// Returns the desired metadata extraction channel.
		/// </summary>
		/// <param name="operationContext">Current operation context. It limits the used services and is used to get the results back.</param>
		/// <param name="providerId">Identified of the desired provider.</param>
		/// <returns>Provider, or null if the metadata extraction channel cannot be created.</returns>
		IIntelligenceProvider CreateProvider(IOperationContext operationContext, string providerId);
		
		/// <summary>
		/// Returns the terminology that should be made available to the desired metadata extraction channel.
		/// </summary>
		/// <param name="operationContext">Current operation context. It limits the used services and is used to get the results back.</param>
		/// <param name="providerId">Identified of the desired provider.</param>
		/// <returns>The terminology.</returns>
		Terminologies.ITerminology GetTerminology(IOperationContext operationContext, string providerId);
	}
}
