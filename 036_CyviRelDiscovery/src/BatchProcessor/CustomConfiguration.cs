/*
 * Holds the batch processor's serializable settings: one parametrized analysis specification and a
 * list of batch actions that act on the metadata suggested by that analysis. Both members start as
 * empty instances, so a stored configuration without them still gives non-null objects, and the
 * custom validation hook adds no findings of its own.
 */
using CyviRel.Discovery.BatchProcessor.Components.Common;
using CyviRel.Discovery.ObjectAnalyzer;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Framework.IntelligenceServices.Actors;
using CyviRel.Extensibility.Framework.IntelligenceServices.Conditions;
using SolviVio.Configuration;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.Extensibility.Framework.Basics;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Normalization;
using CyviRel.Extensibility.Framework.IntelligenceServices.Conditions.Objects;
using MF_VAF_Framework_1.Framework.LocConf.PrivilegedMetadataSearchModule;

namespace CyviRel.Discovery.BatchProcessor
{
	/// <summary>
	/// Both attributes are applied, so the type works with data contract serializers and with
	/// runtime serialization.
	/// </summary>
	[Serializable]
	[DataContract]
	public class CustomConfiguration
	{
		/// <summary>
		/// IsRequired = false lets stored configurations leave this key out, and the initializer
		/// then supplies an empty item. Order 12 places it before the actions, which use Order 14,
		/// when serialized.
		/// </summary>
		[DataMember(Name = "parametrizedAnalysisItem", IsRequired = false, Order = 12)]
		[JsonConfEditor(Label = "Analysis Specification", HelpText = "Analysis steps, preceded with case or context-specific input parameters.")]
		public ParametrizedAnalysisItem ParametrizedAnalysisItem { get; set; } = new ParametrizedAnalysisItem();

		[DataMember(Name = "actions", Order = 14)]
		[JsonConfEditor(Label = "Batch Actions", HelpText = "Batch actions to be executed based on the suggested metadata by analysis results.")]
		public List<CyviRel.BatchProcessor.ObjectAnalyzer.BatchAction> Actions { get; set; } = new List<CyviRel.BatchProcessor.ObjectAnalyzer.BatchAction>();

		/// <summary>
		/// An optional custom validation, which is executed after all
		/// basic validation has been passed.
		/// </summary>
		/// <param name="application"></param>
		/// <param name="operationContext"></param>
		/// <returns></returns>
		public IEnumerable<ValidationFinding> RunCustomValidation(VaultApplication application, IOperationContext operationContext)
		{
			// Yielding nothing means this hook never reports a finding, so only the basic
			// validation decides.
			yield break;
		}
	}
}
