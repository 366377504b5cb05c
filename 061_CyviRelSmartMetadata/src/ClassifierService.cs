/*
 * Decides which class a metadata-prediction request should use, and reads the feature switches
 * that gate optional behaviour. TryGetClass uses a class already in the request's existing
 * metadata unless the request's custom data carries a marker asking to ignore it. Otherwise it
 * calls a metadata extractor extension looked up by alias and keeps the best class suggestion at
 * or above 0.85 confidence. It adds that suggestion to the caller's result and strips the class
 * property from the request. Each classifier call is serialized by a per-instance lock and
 * reported to analytics as a request, then a success or a failure.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.SimpleLog;
using CyviRel.ServerBackends.MetadataPredictor.Client.Configuration;

using MFilesAPI;
using CyviRel.SmartMetadata.Analytics;
using CyviRel.AIVaultAppFramework.Analytics;

namespace CyviRel.SmartMetadata
{
	public class SmartMetadataFlaggedFeatures
	{
		public bool CanLearnNumbers { get; private set; }
		public bool CanLearnPatterns { get; private set; }
		public bool CanVerifyTokens { get; private set; }
		public bool CanUseGrpc { get; private set; }
		public bool CanUseCustomClassificationProperty { get; private set; }

		public SmartMetadataFlaggedFeatures(IApplicationContext applicationContext)
		{
			var flaggedFeatures = new ExternalConnectors.Libs.FlaggedFeatures.ApplicationFlaggedFeatures(applicationContext);
			// Number and pattern learning are fixed to true; only the remaining three switches
			// depend on the application's flags.
			this.CanLearnNumbers = true;
			this.CanLearnPatterns = true;
			this.CanVerifyTokens = flaggedFeatures.V26328_AI_RSA_Signed_JWT;
			this.CanUseGrpc = flaggedFeatures.V39169_Smart_Metadata_gRPC;
			this.CanUseCustomClassificationProperty = flaggedFeatures.V56766_SmartMetadataAnyClassificationProperty;
		}
	}
	class ClassifierService
	{
		private static readonly string SmartClassifierApplicationExtensionAlias = "MF_SMART_CLASSIFIER";
		private static readonly string SmartClassifierApplicationExtensionConfig = "all";
		/// <summary>
		/// Substring searched for in the request's CustomData; when found, any class already
		/// present in the existing metadata is disregarded and the classifier is consulted instead.
		/// </summary>
		private static readonly string IgnoreClassFromRequest = "SmartMetadata_InvokeSmartClassifier";

		private readonly MetadataPredictorApplication application;
		private readonly IMetadataPredictorLogger logger;
		private readonly AnalyticsService analyticsService;

		/// <summary>
		/// Minimum confidence a class suggestion needs; the only suggestion accepted below it is
		/// the Unclassified item, and only while nothing better has been chosen.
		/// </summary>
		private readonly double smartClassifierConfidence = 0.85D;
		/// <summary>
		/// Serializes classifier invocations made through this instance, so concurrent requests
		/// call the extension one at a time.
		/// </summary>
		private readonly object objectLock = new object();

		internal ClassifierService(MetadataPredictorApplication application, IMetadataPredictorLogger logger, AnalyticsService analyticsService)
		{
			this.application = application;
			this.logger = logger;
			this.analyticsService = analyticsService;
		}

        private bool ShouldIgnoreClassFromRequest(string customData)
        {
			// A null CustomData yields false, so the existing class is honoured by default.
			return customData?.Contains(IgnoreClassFromRequest) ?? false;
        }

		/// <summary>
		/// Four outcomes: an existing class (true, appendClass false), the Unclassified fallback
		/// (true, appendClass false), a classifier class (true, appendClass true), or failure
		/// (false, classId InvalidClass).
		/// </summary>
		public bool TryGetClass(IOperationContext operationContext, MetadataRequest request, MetadataResult metadataResult, MetadataPredictorConfiguration clientConfig, out int classId, out bool appendClass)
		{
			appendClass = false;
			// When the ignore marker is present, TryGetClassId is never called because of
			// short-circuiting, so this stays InvalidClass and the Unclassified fallback below
			// cannot apply.
			int existingClassId = Constants.InvalidClass;
			if (!ShouldIgnoreClassFromRequest(request.CustomData) && 
				Utils.TryGetClassId(request.ExistingMetadata, clientConfig.ClassPropertyId, out existingClassId))
			{
				classId = existingClassId;
                return true;
            }

			logger.AddMsg("Class not found in existing metadata.");

			Stopwatch sw = Stopwatch.StartNew();
			if (!this.TryInvokeSmartClassifierAndGetClass(operationContext, request, metadataResult, clientConfig, out int smartClassifierClassId))
            {
				// Reached only if TryGetClassId returned false yet left existingClassId at the
				// Unclassified item; that value is then accepted without asking the caller to
				// append anything.
				if (existingClassId == Constants.UnclassifiedClassValueListItem)
				{
					classId = Constants.UnclassifiedClassValueListItem;
					return true;
				}

				logger.AddMsg("Class not available or determined by Smart Classifier, unable to get predictions from M-Files Smart Metadata cloud service");
				classId = Constants.InvalidClass;
				return false;
			}

			// Removes the old class value so that, with appendClass set, the caller's class
			// replaces it rather than sitting beside it.
			int classPropertyIndex = request.ExistingMetadata.IndexOf(clientConfig.ClassPropertyId);
			if (classPropertyIndex >= 0)
			{
				request.ExistingMetadata.Remove(classPropertyIndex);
			}

			this.logger.AddMsg("TryInvokeSmartClassifierAndGetClass took " + $"{sw.ElapsedMilliseconds}ms", VerbosityOptions.Debug);
			sw.Stop();

			appendClass = true;
			classId = smartClassifierClassId;
			return true;
		}

		private bool TryInvokeSmartClassifierAndGetClass(IOperationContext operationContext, MetadataRequest request, MetadataResult metaDataResult, MetadataPredictorConfiguration clientConfig, out int classId)
		{
			this.logger.AddMsg("Attempting to invoke Smart Classifier to get class.");

			classId = Constants.InvalidClass;
			// Created unstarted and only started right before ExtractMetadata, so a failure during
			// the extension lookup reports 0 ms processing time.
			var sw = new Stopwatch();
            try
            {
				var smartClassifierExtension = application.ApplicationContext.ServerAccess.ApplicationExtensions
					.GetApplicationExtensionByAlias<IMetadataExtractorComponent>(
						SmartClassifierApplicationExtensionAlias,
						SmartClassifierApplicationExtensionConfig);

				if (smartClassifierExtension == null)
				{
					this.logger.AddMsg("Unable to use Smart Classifier to determine class; application extension with " +
						$"alias {SmartClassifierApplicationExtensionAlias} not found.", VerbosityOptions.Debug);
					return false;
				}

				IMetadataExtractorComponent smartClassifier = (IMetadataExtractorComponent)smartClassifierExtension;
                lock (this.objectLock)
                {
					this.logger.AddMsg("Invoking Smart Classifier to get class.");
					analyticsService.CreateEvent(AnalyticsEvents.InvokeClassifierRequest).Send();

					sw.Start();
					MetadataResult metadataResult = smartClassifier.ExtractMetadata(operationContext, request, new OperationOptions());
					var processingTime = sw.Elapsed;

					this.logger.AddMsg($"Smart Classifier returned {metadataResult.Suggestions.Count} results.");

					int suggestionsCount = metadataResult.Suggestions.Count;

					AnalyticsEventBuilder eventBuilder = analyticsService
						.CreateEvent(AnalyticsEvents.InvokeClassifierSuccess)
						.WithMetric(AnalyticsMetrics.ProcessingTime, sw.ElapsedMilliseconds)
						.WithMetric(AnalyticsMetrics.SuggestionsCount, suggestionsCount);

					if (suggestionsCount > 0)
					{
						// Seeding the running maximum with the threshold makes the first branch
						// require both conditions at once. Example: suggestions 0.92, 0.95, 0.95
						// pick the last one, because ties go to the later suggestion via >=; a
						// lone 0.80 is rejected.
						double currentMaxConfidence = this.smartClassifierConfidence;
						VaultReferenceMetadataSuggestion suggestionWithMaxConfidence = null;
						foreach (MetadataSuggestion metadataSuggestion in metadataResult.Suggestions)
						{
							if (metadataSuggestion is VaultReferenceMetadataSuggestion vrsuggestion)
							{
								// Suggestions from any value list other than the configured
								// classification list are ignored, whatever their confidence.
								if (vrsuggestion.ObjId.Type != clientConfig.ClassValueListId)
								{
									this.logger.AddMsg($"Value list item {vrsuggestion.ObjId.ID} from value list " +
										$"{vrsuggestion.ObjId.Type} skipped since it is not valid for the configured " +
										$"classification property value list {clientConfig.ClassValueListId}");
                                    continue;
								}
								this.logger.AddMsg($"Value list item {vrsuggestion.ObjId.ID} from value list " +
									$"{vrsuggestion.ObjId.Type} suggested with confidence = {vrsuggestion.Confidence}");
								if (metadataSuggestion.Confidence >= this.smartClassifierConfidence &&
									metadataSuggestion.Confidence >= currentMaxConfidence)
								{
									suggestionWithMaxConfidence = vrsuggestion;
									currentMaxConfidence = vrsuggestion.Confidence;
								}
								else if (suggestionWithMaxConfidence == null &&
									vrsuggestion.ObjId.Type == (int)MFBuiltInValueList.MFBuiltInValueListClasses &&
									vrsuggestion.ObjId.ID == Constants.UnclassifiedClassValueListItem)
                                {
									// if we didn't find anything else as good as 0.85,
									// allow the Unclassified item to pass through
									suggestionWithMaxConfidence = vrsuggestion;
									// The running maximum drops to the Unclassified item's
									// confidence, so any later suggestion at or above 0.85 still
									// replaces it.
									currentMaxConfidence = vrsuggestion.Confidence;
								}
							}
							else if (metadataSuggestion is TextValueMetadataSuggestion)
							{
								this.logger.AddMsg("Smart Classifier returned an outdated TextValueMetadataSuggestion", VerbosityOptions.Error);
							}
							else
							{
								this.logger.AddMsg("Smart Classifier returned an invalid suggestion type: " + metadataSuggestion.GetType()?.ToString(), VerbosityOptions.Error);
							}
						}

						// Returning here skips the success event below, so only the request event
						// is recorded for this call.
						if (suggestionWithMaxConfidence == null)
                        {
							this.logger.AddMsg("Smart Classifier failed to suggest a valid class.");
							return false;
						}

						classId = suggestionWithMaxConfidence.ObjId.ID;
						this.logger.AddMsg($"Best suggestion returned from Smart Classifier: " +
							$"Class={classId}, " +
							$"Confidence={currentMaxConfidence}");
						// Added to the caller's result object, not to the classifier's own result
						// held in the local metadataResult.
						metaDataResult.Suggestions.Add(suggestionWithMaxConfidence);
					}
					// Reports Yes only when the caller's result now holds exactly one suggestion;
					// the event is also sent when the classifier returned nothing.
					eventBuilder.WithProperty(AnalyticsMetrics.IsClassFound, metaDataResult.Suggestions.Count == 1 ? "Yes" : "No").Send();
				}
			}
			catch (Exception ex)
			{
				string failureReason;
                // Every exception is swallowed here; the caller only sees the boolean outcome, and
                // the failure event carries the reason text.
                if (ex is InvalidComObjectException)
                {
					this.logger.AddExceptionMsg("COM error.", ex, VerbosityOptions.Debug, VerbosityOptions.Info);
					failureReason = "COM Error";
                }
				else if (ex is Extensibility.IntelligenceServices.Exceptions.IntelligenceServiceConfigurationException)
                {
					this.logger.AddMsg("Couldn't find class for object. Smart Classifier Background Tasks not configured.", VerbosityOptions.Info);
					failureReason = "Class not found";
				}
                else
                {
					this.logger.AddExceptionMsg("Couldn't find class for object.", ex, VerbosityOptions.Info, VerbosityOptions.Info);
					failureReason = "Class not found";
                }
				analyticsService.CreateEvent(AnalyticsEvents.InvokeClassifierFailure)
					.WithMetric(AnalyticsMetrics.ProcessingTime, sw.ElapsedMilliseconds)
					.WithProperty(AnalyticsMetrics.FailureReason, failureReason)
					.Send();
			}
			// True only if a class id was assigned from a chosen suggestion before any exception
			// occurred.
			return classId != Constants.InvalidClass;
		}
	}
}
