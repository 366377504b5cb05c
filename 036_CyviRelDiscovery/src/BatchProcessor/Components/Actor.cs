/*
 * Runs the configured batch actions of a discovery scenario against one analyzed object and its
 * metadata suggestions. Act checks each enabled action's precondition against the suggestions,
 * then ProcessAction either logs the suggestions or turns them into property values through
 * smartServiceBroker. Those values are not written directly: SetMetadataOrScheduleTask keeps only
 * the changed values and, unless the object is checked out, AddToTaskQueue packs them into a
 * SetMetadataDirective for a scheduled task. SetMetadata is the direct write path, using
 * GetPropertyValuesToSet to choose between replacing all properties and setting only some. Errors,
 * processed object IDs and counters go to the shared instanceModel.
 */
using CyviRel.BatchProcessor;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.ObjectAnalyzer;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.Discovery.Helpers;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Common;
using MFilesAPI;
using Polly;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using CyviRel.Extensibility.Applications;
using M = MFilesAPI;

namespace CyviRel.Discovery.BatchProcessor.Components
{
	/// <summary>
	///     All-in-one document analyzer and classifier.
	/// </summary>
	internal class Actor
	{
		#region Class data

		/// <summary>
		/// Receives event logs, exception reports and diagnostics for the object being processed.
		/// </summary>
		private readonly IMessageSink messageSink;
		/// <summary>
		/// Shared per-instance state: the configuration, errors, processed object IDs and batch
		/// counters that this class updates.
		/// </summary>
		private readonly DiscoveryInstanceModel instanceModel;

		private Application Application { get; }
		/// <summary>
		/// Copied into every scheduled directive; SetId can replace it after construction.
		/// </summary>
		private string ObjectIndexerId { get; set; }
		/// <summary>
		/// Passed unchanged to both the full and the partial property-set calls in SetMetadata.
		/// </summary>
		private bool AllowIncompleteMetadata { get; }

		/// <summary>
		/// Number of retries TryCheckIn makes after the first failed check-in attempt.
		/// </summary>
		private readonly int retryCount = 3;

		/// <summary>
		/// Base delay for the exponential backoff in TryCheckIn; retries 1, 2 and 3 wait 400, 800
		/// and 1600 ms (200 × 2^attempt).
		/// </summary>
		private readonly int checkoutRetrySleepTimer = 200;

		/// <summary>
		/// Gets diagnostics, messages and the log file name; SetHostComponent can replace it.
		/// </summary>
		private Component hostComponent;
		private SmartServiceBroker smartServiceBroker;
		#endregion Class data

		/// <summary>
		///     Constructor.
		/// </summary>
		public Actor(Application application, IMessageSink messageSink, DiscoveryInstanceModel instanceModel, Component hostComponent,
			Dictionary<int, M.PropertyDef> cachedPropertyDefs,
			Dictionary<int, int[]> cachedClassWorkflows, string objectIndexerId, IBatchProcessorService batchProcessorService,
			DiscoveryConfiguration configuration)
		{
			Application = application;
			this.messageSink = messageSink;
			this.instanceModel = instanceModel;
			this.hostComponent = hostComponent;
			ObjectIndexerId = objectIndexerId;
			// The broker holds the property definition and class workflow caches; the Set* methods
			// below swap them on the broker.
			smartServiceBroker = new SmartServiceBroker(cachedPropertyDefs, cachedClassWorkflows, messageSink, batchProcessorService);
			AllowIncompleteMetadata = configuration.AllowIncompleteMetadata;
		}



		/// <summary>
		/// Performs the operation Automatic(Document) Id metadata implementation
		/// </summary>
		/// <param name="vault">Vault</param>
		/// <param name="objVer">Object Version</param>
		/// <param name="changedPropertyValues">Changed Metadata between the original and updated metadata</param>
		/// <param name="currentPropertyValues">Current/original metadata</param>
		/// <param name="overwriteExistingValues">Indicates if the existing metadata will be updated</param>
		/// <returns>True if update is happened properly otherwise false</returns>
		public bool SetMetadata(Vault vault, ObjVer objVer, List<PropertyValue> changedPropertyValues,
			PropertyValues currentPropertyValues, bool overwriteExistingValues)
		{
			var updateHasError = false;
			PropertyValues properties;

			bool fullUpdate;
			// fullUpdate is true when overwriting is requested or the title changes; it decides
			// which API call below is used.
			properties = GetPropertyValuesToSet(changedPropertyValues, currentPropertyValues, overwriteExistingValues, out fullUpdate);

			ObjectVersionAndProperties ovp = null;

			try
			{
				// Update properties of the object.
				if (fullUpdate)
				{
					// A full update replaces the whole property set, so the workflow property may
					// need to be added first.
					WorkflowHelper.AddWorkflowPropertyIfNecessary(vault, messageSink.LogEvent, objVer, ref properties);
					ovp = Application.ApiHelper.SetAllProperties(vault, objVer, true, AllowIncompleteMetadata, properties);
				}
				else
				{
					// A partial update sends only the prepared values and leaves other properties
					// as they are.
					ovp = Application.ApiHelper.SetProperties(vault, objVer, properties, AllowIncompleteMetadata);
				}
			}
			catch (Exception ex)
			{
				// Any exception from either set call lands here and is logged, recorded on the
				// instance model and reported for the monitor.
				updateHasError = true;
				messageSink.LogEvent(objVer.ObjID, "Not all required metadata has been set to change the class for this object.");
				instanceModel.AddError(objVer.ObjID, ex);

				// Log this error in a place where the user can retrieve it in the monitor.
				messageSink.ReportException(ex, objVer.ObjID);
				// The finally block still runs after this return, but with updateHasError set, the
				// object is not recorded as a scenario object.
				return false;
			}
			finally
			{
				if (!updateHasError)
				{
					// Runs only on success, and also when the API returned no object version.
					instanceModel.AddScenarioObjID(objVer.ObjID);
				}
			}

			if (updateHasError)
			{
				return false;
			}


			// The changed-object counter rises only when the API returned a version.
			if (ovp != null)
			{
				// The increment happens under a lock on the shared InstanceModels collection, so
				// it does not overlap other code that locks the same collection.
				lock (instanceModel.InstanceModelManager.InstanceModels)
				{
					instanceModel.State.ObjectsMetadataChangedInCurrentBatch++;
				}
			}



			return true;
		}

		/// <summary>
		/// Builds the property set to write. Example: with overwrite false, current title "A" and
		/// changed title "B", fullUpdate becomes true. The result holds every current property,
		/// with the title replaced by "B", plus any changed properties that are not current. If the
		/// title is unchanged, the result holds only the changed values.
		/// </summary>
		public PropertyValues GetPropertyValuesToSet(List<PropertyValue> changedPropertyValues, PropertyValues currentPropertyValues, bool overwriteExistingValues, out bool fullUpdate)
		{
			fullUpdate = overwriteExistingValues;
			if (!fullUpdate)
			{
				foreach (PropertyValue p in currentPropertyValues)
				{
					// Stops scanning once a title change has been found.
					if (fullUpdate)
					{
						break;
					}

					var changedPropValue = changedPropertyValues.Where(x => x.PropertyDef == p.PropertyDef);

					if (p.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle)
					{
						var titleChangedPropertyValue = changedPropValue.Any() ? changedPropValue.First() : null;
						// Only the title property can turn a partial update into a full one; other
						// differing properties don't.
						if (titleChangedPropertyValue != null && !titleChangedPropertyValue.Value.Value.Equals(p.Value.Value))
						{
							fullUpdate = true;
						}
					}
				}
			}

			// Prepare items to be updated.
			PropertyValues properties = new PropertyValuesClass();
			if (fullUpdate)
			{
				foreach (PropertyValue p in currentPropertyValues)
				{
					var changedPropValue = changedPropertyValues.Where(x => x.PropertyDef == p.PropertyDef);
					// For each current property, the changed value takes precedence; index -1
					// appends to the collection.
					properties.Add(-1, changedPropValue.Any() ? changedPropValue.First() : p);
				}
			}

			// Appends each changed value whose PropertyDef is not already in the set. The flag
			// becomes true when a match exists, so no PropertyDef appears twice.
			foreach (PropertyValue pv in changedPropertyValues)
			{
				var shouldAddProperty = false;
				foreach (PropertyValue p in properties)
				{
					if (p.PropertyDef == pv.PropertyDef)
					{
						shouldAddProperty = true;
					}
				}
				if (!shouldAddProperty)
				{
					properties.Add(-1, pv);
				}
			}

			return properties;
		}


		/// <summary>
		///     Core action for the object processing.
		/// </summary>
		public void Act(IOperationContext operationContext, MetadataResult metadataresult, ObjectVersionAndProperties objectVersionAndProperties)
		{
			// A null or empty action list means nothing to do.
			if ((instanceModel.ExecutableCustomConfigurationByScenario.Actions?.Count ?? 0) == 0)
				return;

			// Actions run in list order, and each is judged on its own; one action's failure to
			// match does not stop later actions.
			foreach (BatchAction action in instanceModel.ExecutableCustomConfigurationByScenario.Actions)
			{
				if (!action.Enabled)
					continue;

				// Evaluate Preconditions: do these taking the suggestions and boolean properties into account
				string actionPrecondition = action.Precondition;
				// A blank precondition means the action always runs.
				if (!string.IsNullOrWhiteSpace(actionPrecondition))
				{
					// this conditional value has been set, so should be one of the suggestions Type and should be a boolean otherwise we ignore
					bool preconditionSatisfied = false;
					// The precondition names a suggestion Type. A matching boolean suggestion
					// counts only when its value is true; any other matching suggestion counts at
					// once. A false boolean match does not end the loop, so a later match can
					// still satisfy the precondition.
					foreach (MetadataSuggestion suggestion in metadataresult.Suggestions)
					{
						if (suggestion.Type.Equals(actionPrecondition))
						{
							if (suggestion is BooleanValueMetadataSuggestion metadataSuggestion && metadataSuggestion.BooleanValue)
							{
								preconditionSatisfied = true;
								break;
							}
							if (!(suggestion is BooleanValueMetadataSuggestion))
							{
								preconditionSatisfied = true;
								break;
							}
						}
					}
					if (!preconditionSatisfied)
					{
						continue;
					}
				}

				// Execute Action
				ProcessAction(operationContext, action, objectVersionAndProperties, metadataresult);
			}
		}

		/// <summary>
		///     Go through the actions configured in the admin ui.
		/// </summary>
		private void ProcessAction(IOperationContext operationContext, BatchAction batchAction, ObjectVersionAndProperties objectVersionAndPropertiesBeforePromote,
			MetadataResult metadataresult)
		{
			switch (batchAction.Type)
			{
				case BatchActionType.SetMetaDataValues:
					// Without suggestions there is nothing to map, so the update is skipped.
					if (metadataresult.Suggestions.Count > 0) // We need some suggestions to work on
					{
						PrepareMetadataUpdate(operationContext, batchAction, objectVersionAndPropertiesBeforePromote, metadataresult);
					}
					break;
				case BatchActionType.AlwaysTrue:
					// Builds text like "(Invoice=0.9) (Contract=0.4) " from each suggestion's type
					// and confidence; with no suggestions it becomes "<None>.".
					String suggestionsString = "";
					foreach (MetadataSuggestion item in metadataresult.Suggestions)
					{
						suggestionsString += "(" + item.Type + "=" + item.Confidence + ") ";
					}

					if (string.IsNullOrWhiteSpace(suggestionsString))
						suggestionsString = "<None>.";

					var objInfoString = ObjectInfoString(objectVersionAndPropertiesBeforePromote);
					// Action types other than these two are silently ignored, because the switch
					// has no default.
					hostComponent.ReportDiagnosticsMessage("Object " + objInfoString + " satisfied action preconditions with the following metadata suggestions: "
						+ suggestionsString,
						objectVersionAndPropertiesBeforePromote.ObjVer.ObjID);

					break;
			}
		}

		/// <summary>
		///     Prepare the metadata update
		/// </summary>
		private void PrepareMetadataUpdate(IOperationContext operationContext, BatchAction batchAction, ObjectVersionAndProperties objectVersionAndPropertiesBeforePromote, MetadataResult metadataResult)
		{
			// A missing action or missing mappings makes this a no-op.
			if (batchAction == null || batchAction.PropertyValueMappings == null)
			{
				// No mappings defined.
				return;
			}

			var config = (DiscoveryConfiguration)instanceModel.Configuration;

			// Passes the extract-metadata scenario settings to the multiplicity filter whatever
			// the configured scenario is.
			MetadataResult newMdResult = smartServiceBroker.FilterSuggestionsByMultiplicitySettings(metadataResult, batchAction, objectVersionAndPropertiesBeforePromote.ObjVer.ObjID, config.ScenarioExtractMetadataConfiguration);

			// Set metadata to objects.
			PropertyValues propertyValues = smartServiceBroker.MapPropertyValues(
				batchAction, newMdResult, Application.ApplicationContext,
				instanceModel.State.InstanceId, objectVersionAndPropertiesBeforePromote.ObjVer.ObjID);

			// The properties of the version passed in serve as the current values to compare
			// against.
			SetMetadataOrScheduleTask(operationContext, objectVersionAndPropertiesBeforePromote, objectVersionAndPropertiesBeforePromote.Properties, propertyValues, config);
		}

		/// <summary>
		///     Do comparing for the Lookup structures.
		/// </summary>
		/// <param name="x">Left side object</param>
		/// <param name="y">Right side object</param>
		/// <returns>
		///     -1=x&lt;y, 0=x==y, 1=x&gt;y
		/// </returns>
		public int LookupCompareTo(Lookup x, Lookup y)
		{
			// Just compare the META-ID (using string comparison)
			string xid = smartServiceBroker.GetStringIdForLookup(x);
			string yid = smartServiceBroker.GetStringIdForLookup(y);

			// Uses string.CompareTo, which is culture-sensitive rather than numeric, so an ID of
			// "10" sorts before "9".
			return xid.CompareTo(yid);
		}

		internal static string ObjectInfoString(ObjectVersionAndProperties p)
		{
			// Title and external IDs are HTML-encoded. The vault part is omitted when the ID is 0,
			// and the external part when the repository name is blank. Example: title "Q&A", ID 42
			// gives "Q&amp;A" ( Vault Object, ID=42 ).
			return "\"" + WebUtility.HtmlEncode(p.VersionData.Title) + "\"" + (p.ObjVer.ObjID.ID == 0 ? "" :
				" ( Vault Object, ID=" + p.ObjVer.ObjID.ID + " )")
				+ (String.IsNullOrWhiteSpace(p.ObjVer.ExternalRepositoryName) ? "" : 
				" ( External Object, ConnectionID=" + WebUtility.HtmlEncode(p.ObjVer.ExternalRepositoryName)
				+ "; RepositoryObjectID = \"" + WebUtility.HtmlEncode(p.ObjVer.ExternalRepositoryObjectID) + "\" )");
		}

		private void SetMetadataOrScheduleTask(IOperationContext operationContext, ObjectVersionAndProperties ovap,
			PropertyValues currentPropertyValues,
			PropertyValues newPropertyValues, DiscoveryConfiguration config)
		{
			var overwriteExistingValues = ShouldOverwriteExistingItems(config);
			// Only values that differ from the current ones, given the overwrite setting, are
			// kept; an empty result means nothing to schedule.
			var changedPropertyValues = smartServiceBroker.GetChangedPropertyValues(currentPropertyValues, newPropertyValues,
				overwriteExistingValues);
			if (changedPropertyValues.Any())
			{
				try
				{
					// The check uses the transaction vault; a checked-out object gets a message
					// and no task.
					if (operationContext.TransactionVault.ObjectOperations.IsObjectCheckedOut(ovap.ObjVer.ObjID, true))
					{
						hostComponent.AddMsg(instanceModel.State.InstanceId,
							"Found a sensitive unmanaged object which is in checked out state. (Object: " + ovap.ObjVer.ObjID.ToJSON().Replace('\0', ' ') + "). " +
							"Metadata values can not be set for an object in this state.");
					}
					else
					{
						AddToTaskQueue(ovap, changedPropertyValues, currentPropertyValues);
					}
				}
				catch (Exception ex)
				{
					// Failures are recorded instead of rethrown, so Act moves on to the remaining
					// actions.
					messageSink.ReportException(ex, ovap.ObjVer.ObjID);
					instanceModel.AddError(ovap.ObjVer.ObjID, ex);
				}

			}
			else
			{
				// Every suggested value already matches the object.
				messageSink.ReportDiagnosticsMessage("Suggestion is already on metadata card", ovap.ObjVer.ObjID);
			}
		}

		private void AddToTaskQueue(ObjectVersionAndProperties ovap, List<PropertyValue> changedPropertyValues,
			PropertyValues currentPropertyValues)
		{
			// Both the changed and the full current property lists are serialized, so the
			// directive carries everything needed to apply the change later.
			List<DirectiveHelper.PropertyValueJA> changedPropertyValueJAList =
				new List<DirectiveHelper.PropertyValueJA>();
			List<DirectiveHelper.PropertyValueJA> currentPropertyValueJAList =
				new List<DirectiveHelper.PropertyValueJA>();
			foreach (var changedPropertyValue in changedPropertyValues)
			{
				changedPropertyValueJAList.Add(new DirectiveHelper.PropertyValueJA().Serialize(changedPropertyValue));
			}
			foreach (PropertyValue currentPropertyValue in currentPropertyValues)
			{
				currentPropertyValueJAList.Add(new DirectiveHelper.PropertyValueJA().Serialize(currentPropertyValue));
			}

			// IsPromotion is true for objects that are not managed. IsOverwrite is worked out
			// again from the current configuration rather than passed in.
			var setMetadataDirective = new SetMetadataDirective
			{
				ObjectIndexerId = ObjectIndexerId,
				ObjVerString = MFUtils.ObjVerString(ovap.ObjVer),
				ObjIdString = MFUtils.ObjIDString(ovap.ObjVer.ObjID),
				ExternalRepositoryName = ovap.ObjVer.ExternalRepositoryName,
				ExternalRepositoryObjectId = ovap.ObjVer.ExternalRepositoryObjectID,
				VersionExExternalRepositoryVersionId = ovap.ObjVer.VersionEx.ExternalRepositoryVersionID,
				VersionExExternalRepositoryVersionSortKey =
					ovap.ObjVer.VersionEx.ExternalRepositoryVersionSortKey,
				VersionExExternalRepositoryVersionSortKeyAsString = ovap.ObjVer.VersionEx.ExternalRepositoryVersionSortKeyAsString,
				VersionExType = (int)ovap.ObjVer.VersionEx.Type,
				VersionExVersion = ovap.ObjVer.VersionEx.Version,
				IsPromotion = !ovap.ObjVer.ObjID.IsManaged(),
				ChangedPropertyValues = changedPropertyValueJAList,
				CurrentPropertyValues = currentPropertyValueJAList,
				IsOverwrite = ShouldOverwriteExistingItems(instanceModel.Configuration as DiscoveryConfiguration)
			};
			// Scheduling is where this path ends; the actual property write happens in the
			// scheduled task.
			Application.ScheduleTask(setMetadataDirective);
			messageSink.ReportDiagnosticsMessage("Scheduled update task", ovap.ObjVer.ObjID);
		}

		/// <summary>
		///     Check out the object.
		/// </summary>
		/// <param name="vault">The vault object.</param>
		/// <param name="objId">The ObjID of the object.</param>
		/// <returns>Objectversion checked out, can be null.</returns>
		private ObjectVersion CheckOutObject(Vault vault, M.ObjID objId)
		{
			try
			{
				// Checks out only when the object is free, or already checked out to this user on
				// this computer; any other holder makes the method return null.
				if (!vault.ObjectOperations.IsObjectCheckedOut(objId, true) || vault.ObjectOperations.IsObjectCheckedOutToThisUserOnThisComputer(objId, false))
				{
					return vault.ObjectOperations.CheckOut(objId);
				}

				return null;
			}
			catch (Exception e)
			{
				// Exceptions are recorded against the object, and null is returned instead of
				// throwing.
				instanceModel.AddError(objId, e);
				return null;
			}
		}

		/// <summary>
		///     Checkin ths object.
		/// </summary>
		/// <param name="vault">The vault object.</param>
		/// <param name="objVer">The object version.</param>
		/// <returns></returns>
		private ObjectVersion CheckInObject(Vault vault, M.ObjVer objVer)
		{
			try
			{
				// A failed check-in returns null rather than throwing, which is the result the
				// retry policy in TryCheckIn watches for.
				return vault.ObjectOperations.CheckIn(objVer);
			}
			catch (Exception e)
			{
				instanceModel.AddError(objVer.ObjID, e);
				return null;
			}
		}

		/// <summary>
		///     Checkin ths object.
		/// </summary>
		/// <param name="vault">The vault object.</param>
		/// <param name="objVer">The object version.</param>
		/// <returns></returns>
		private bool TryCheckIn(Vault vault, M.ObjVer objVer, out ObjectVersion objectVersion)
		{
			objectVersion = null;

			// Returns true with a null objectVersion when the object is not checked out, since
			// there is nothing to check in.
			if (vault.ObjectOperations.IsObjectCheckedOut(objVer.ObjID, false))
			{
				// try check-in the object
				objectVersion = Policy.HandleResult<ObjectVersion>(a => a == null)
					.WaitAndRetry(retryCount,
						retryAttempt => TimeSpan.FromMilliseconds(checkoutRetrySleepTimer * Math.Pow(2, retryAttempt)),
						(exception, timeSpan) =>
						{
							// Called before each wait; the method goes on retrying after logging.
							messageSink.ReportDiagnosticsMessage("Cannot check in object right now.", objVer.ObjID);
						}
					)
					.Execute(() => { return CheckInObject(vault, objVer); });

				// if it still is null, there is no way we can check in its value
				// -> schedule a check-in (it will be run after the output action)
				if (objectVersion == null)
				{
					// After the first attempt and three retries all return null, the check-in is
					// delayed and the method reports failure.
					vault.ObjectOperations.DelayedCheckIn(objVer);
					messageSink.ReportDiagnosticsMessage("Failed to check in object right now.", objVer.ObjID);
					return false;
				}
			}
			return true;
		}

		private bool ShouldOverwriteExistingItems(DiscoveryConfiguration config)
		{
			// Each scenario has its own overwrite flag; an unlisted scenario never overwrites.
			switch (config.Scenario)
			{
				case DiscoveryConfiguration.ScenarioType.AutoClassification:
					return config.ScenarioAutoClassificationConfiguration.OverwriteExistingProperty;
				case DiscoveryConfiguration.ScenarioType.CategorizationByPhrases:
					return config.ScenarioCategorizationByPhrasesConfiguration.OverwriteExistingProperty;
				case DiscoveryConfiguration.ScenarioType.PiiAnalysis:
					return config.ScenarioPiiAnalysisConfiguration.OverwriteExistingProperty;
				case DiscoveryConfiguration.ScenarioType.ExtractMetadata:
					return config.ScenarioExtractMetadataConfiguration.OverwriteExistingProperty;
				default:
					return false;
			}
		}

		public void SetId(string objectIndexerId)
		{
			ObjectIndexerId = objectIndexerId;
		}

		public void SetHostComponent(IBatchProcessorComponent batchProcessorComponent)
		{
			hostComponent = (Component)batchProcessorComponent;
		}

		public void SetCachedClassWorkflowsWithState(Dictionary<int, int[]> cachedClassWorkflowsWithState)
		{
			// Replaces the workflow cache used by later mapping calls on the broker.
			smartServiceBroker.CachedClassWorkflows = cachedClassWorkflowsWithState;
		}

		public void SetCachedPropertyDefs(Dictionary<int, M.PropertyDef> cachedPropertyDefs)
		{
			smartServiceBroker.CachedPropertyDefs = cachedPropertyDefs;
		}

		public void ReportDiagnosticsMessage(string message, M.ObjID objid)
		{
			var config = (DiscoveryConfiguration)instanceModel.Configuration;
			// Writes nothing unless diagnostic logging is enabled in the instance configuration.
			if (!config.EnableDiagnosticLogging)
			{
				return;
			}

			// A null object ID gives "<no object>"; null characters in the JSON are replaced with
			// spaces.
			var objDesc = objid?.ToJSON()?.Replace('\0', ' ') ?? "<no object>";
			message = DateTime.Now.ToString() + " - object '" + objDesc + "': " + message;

			try
			{
				// Each message goes on its own line, and the file is created if it does not exist.
				File.AppendAllText(hostComponent.DiscoveryLogFilename, message + System.Environment.NewLine);
			} catch
			{
				// On any write failure, the message goes to the host component's message list
				// instead of being lost.
				hostComponent.AddMsg(instanceModel.InstanceId, "Error writing to log. Message: " + message);
			}
		}
	}
}
