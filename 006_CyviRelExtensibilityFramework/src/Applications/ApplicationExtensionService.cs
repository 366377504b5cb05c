using CyviRel.Extensibility.Framework.IntelligenceServices;
using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.Framework.Applications
{
	/// <summary>
	/// Base class for implementing an application extension service that is backed by an IL Skills servive.
	/// </summary>
	/// <typeparam name="T">The type of the communication service.</typeparam>
	/// <typeparam name="TConfig">The type of the configuration class.</typeparam>
	public abstract class ApplicationExtensionService<T, TConfig>
		: CyviRel.Extensibility.Framework.IntelligenceServices.IntelligenceService<CyviRel.Extensibility.Framework.IntelligenceServices.IntelligenceServiceConfiguration<TConfig>>,
			CyviRel.Extensibility.Applications.IApplicationExtensionService
		where T : class, CyviRel.Extensibility.IntelligenceServices.IIntelligenceProvider
		where TConfig : class, new()
	{
		/// <summary>
		/// Currently provided application extensions.
		/// </summary>
		protected T activeProviderCanBeNull;

		/// <summary>
		/// Instance ID of the extension(s). Just use the name of the extension class to make it simple.
		/// </summary>
		protected abstract string ExtensionInstanceId { get; }

		/// <summary>
		/// Creates a new instance of the <see cref="ApplicationExtensionService{T, TConfig}"/> class.
		/// </summary>
		/// <param name="operationContext">Current operation context.</param>
		/// <param name="vaultApplication">Parent Vault application.</param>
		public ApplicationExtensionService(
			CyviRel.Extensibility.Applications.IOperationContext operationContext, 
			VaultApplication vaultApplication) : base(operationContext, vaultApplication)
		{
		}

		/// <summary>
		/// Gets information about the available extensions of single special type.
		/// </summary>
		/// <param name="extensionType">The fully qualified type name of the extension type.</param>
		public virtual IEnumerable<CyviRel.Extensibility.Applications.ExtensionInfo> GetExtensionInfos(string extensionType)
		{
			// Just one is supported by this implementation.
			if (typeof(ApplicationExtensionWrapper<T>).GetInterface(extensionType) == null)
				return new List<CyviRel.Extensibility.Applications.ExtensionInfo>();
			// Exactly one entry is returned, using the instance ID both as ID and alias and the
			// service name both as name and description.
			return new List<CyviRel.Extensibility.Applications.ExtensionInfo>(new[] 
					{
						new CyviRel.Extensibility.Applications.ExtensionInfo(
							extensionType,
							this.ExtensionInstanceId,
							this.Name,
							this.Name,
							this.ExtensionInstanceId),
					});
		}

		/// <summary>
		/// Returns the requested gateway instance.
		/// </summary>
		/// <param name="extensionType">The fully qualified type name of the extension type to something predefined, always <see cref="ApplicationExtensionWrapper{T}"/>.</param>
		/// <param name="instanceId">Instance ID of the extension to return.</param>
		/// <param name="configuration">Configuration for the extension, must be null.</param>
		public virtual CyviRel.Extensibility.Applications.ApplicationExtension GetExtension(string extensionType, string instanceId, object configuration)
		{
			// We don't use the default instance ID.
			if (typeof(ApplicationExtensionWrapper<T>).GetInterface(extensionType) == null ||
				instanceId != ExtensionInstanceId)
				return null;

			// We should not return anything if there is no active gateway.
			if (activeProviderCanBeNull == null)
				return null;

			// Return a wrapper for the current service.
			return new ApplicationExtensionWrapper<T>(this.activeProviderCanBeNull, "default");
		}
	}

	/// <summary>
	/// A wrapper class for fitting a single meatadata extractor provider into the M-Files application extension system.
	/// </summary>
	public class ApplicationExtensionWrapper<T>
		: CyviRel.Extensibility.Applications.ApplicationExtension,
			CyviRel.Extensibility.IntelligenceServices.IMetadataExtractorComponent
		where T : class, CyviRel.Extensibility.IntelligenceServices.IIntelligenceProvider
	{
		/// <summary>
		/// Extractor that is attached to this object.
		/// </summary>
		private readonly T extractor;
		/// <summary>
		/// Current tracker, if there is any.
		/// </summary>
		private CyviRel.Extensibility.Applications.IApplicationExtensionTracker tracker;
		/// <summary>
		/// Single root term added to the terminology built in GetTerminology.
		/// </summary>
		private readonly string terminology;
		/// <summary>
		/// Transaction specific cached property def list if it has been fetched already. Null otherwise.
		/// </summary>
		private MFilesAPI.PropertyDefs propertyDefs;

		/// <summary>
		/// Creates a new wrapper that wraps the given extractor.
		/// </summary>
		public ApplicationExtensionWrapper(T extractor, string terminology)
		{
			this.extractor = extractor;
			this.terminology = terminology;
		}

		/// <summary>
		/// Extracts metadata from the given metadata request.
		/// </summary>
		/// <param name="operationContext">The current operation context.</param>
		/// <param name="request">Metadata extraction request object.</param>
		/// <param name="operationOptions">Operation options.</param>
		/// <returns>Extracted metadata.</returns>
		public CyviRel.Extensibility.IntelligenceServices.MetadataResult ExtractMetadata(CyviRel.Extensibility.Applications.IOperationContext operationContext, CyviRel.Extensibility.IntelligenceServices.MetadataRequest request, CyviRel.Extensibility.IntelligenceServices.OperationOptions operationOptions)
		{
			var suggestions = this.extractor.ExtractMetadata(operationContext, request);

			// Add extra metadata to handle different property types.
			if (this.propertyDefs == null)
			{
				// Loaded once per wrapper and reused for later calls; a new wrapper is created for
				// each GetExtension call, so the list lasts as long as that wrapper.
				propertyDefs = (MFilesAPI.PropertyDefs)operationContext.TransactionVault.PropertyDefOperations.GetPropertyDefs();
			}

			foreach (var suggestion in suggestions.Suggestions)
			{
				var propDefIds = this.MapSuggestionToProperties(suggestion);
				// Null means no declaration matched; empty means a vault reference matched but no
				// value-list property uses that object type, and neither case adds custom data.
				if (!string.IsNullOrEmpty(propDefIds))
				{
					if(suggestion.CustomData == null)
					{
						suggestion.CustomData = new Dictionary<string, string>();
					}
					// Add throws if the provider already set a "PropertyDefId" key in the
					// suggestion's custom data.
					suggestion.CustomData.Add("PropertyDefId", propDefIds);
				}
			}

			return suggestions;
		}

		/// <summary>
		/// Maps the given metadata suggestion type to a property definition.
		/// </summary>
		/// <returns>The property definition ids for the given suggestion, or null if none is found.</returns>
		private string MapSuggestionToProperties(Extensibility.IntelligenceServices.MetadataSuggestion suggestion)
		{
			// The first matching declaration wins, so declaration order decides which mapping
			// applies.
			foreach (var declaration in this.extractor.Declaration.Suggestions)
			{
				if (declaration.Mode == CyviRel.Extensibility.Terminologies.TermMode.SpecificPropertyMode && declaration.Term == suggestion.Type)
				{
					// A term declaration that matches the suggestion type must carry a property
					// definition ID, or reading Value throws.
					return declaration.PropertyDefId.Value.ToString();
				}
				else if (declaration.Mode == CyviRel.Extensibility.Terminologies.TermMode.AnyPropertyMode)
				{
					// For vault references we've declared the type of the object.
					if(declaration.TypeId.HasValue && 
						suggestion is Extensibility.IntelligenceServices.VaultReferenceMetadataSuggestion)
					{
						// Reached for every vault reference suggestion when the declaration has a
						// type ID; the declared type ID itself is not compared.
						var vrsuggestion = (Extensibility.IntelligenceServices.VaultReferenceMetadataSuggestion)suggestion;

						var list = new List<int>();
						
						// We try to map the suggestion's object into a value list property.

						foreach(MFilesAPI.PropertyDef propDef in this.propertyDefs)
						{
							if(propDef.BasedOnValueList)
							{
								// Only properties whose value list is the suggested object's type
								// are collected, e.g. type 101 yields every property based on list
								// 101.
								if(propDef.ValueList == vrsuggestion.ObjId.Type)
								{
									list.Add(propDef.ID);
								}
							}
						}

						// Comma-separated IDs, e.g. "1020,1021"; yields an empty string when no
						// property matched.
						return string.Join(",", list);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Gets the terminology used by the extraction component.
		/// </summary>
		/// <param name="operationContext">The current operation context.</param>
		public CyviRel.Extensibility.Terminologies.ITerminology GetTerminology(CyviRel.Extensibility.Applications.IOperationContext operationContext)
		{
			// Every call builds a new terminology holding only the single term given to the
			// constructor.
			var result = new CyviRel.Extensibility.Framework.Terminologies.TerminologyRaw(null);

			// Add the all representative terms to the terminology... for now.
			result.Thesaurus.AddRootTermsAsTypes(new[]
			{
				terminology,
			});

			return result;
		}

		/// <summary>
		/// Registers an observer for all content extraction operations.
		/// </summary>
		/// <param name="tracker">The content extraction observer.</param>
		public override void RegisterTracker(CyviRel.Extensibility.Applications.IApplicationExtensionTracker tracker)
		{
			// Only one tracker is kept; registering another replaces the previous one.
			this.tracker = tracker;
		}

		/// <summary>
		/// Unregisters an observer for all content extraction operations.
		/// </summary>
		/// <param name="tracker">The content extraction observer.</param>
		public override void UnregisterTracker(CyviRel.Extensibility.Applications.IApplicationExtensionTracker tracker)
		{
			// Clears the tracker whatever argument is passed, even a tracker that was never
			// registered.
			this.tracker = null;
		}

		/// <summary>
		/// Just a placeholder method, notifies the tracker if it's any.
		/// </summary>
		public void Decommission()
		{
			// Does nothing when no tracker is registered.
			tracker?.OnDecommissioning(this);
		}
	}
}
