/*
 * Builds the HTML status dashboards for configured discovery instances: a summary page that lists
 * every instance, and a per-instance page with a header, a detailed listing and a diagnostic log
 * panel. CreateSummaryDashboard and CreateInstanceDashboard both call CreateInstanceListing, which
 * writes markup through an HtmlTextWriter into a StringWriter and wraps the text as custom panel
 * content. The summary passes real application and service GUIDs, which gives the compact mode
 * with a link and a remove command. The instance page passes Guid.Empty for both, which gives the
 * detailed mode with control buttons, progress rate and report links. State comes from each
 * instance model, and the message panel locks that model while it reads the queue.
 */
using CyviRel.Discovery.BatchProcessor.Components;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.Discovery.Helpers;
using CyviRel.BatchProcessor;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Common;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.UI;

namespace CyviRel.Discovery.BatchProcessor
{
	/// <summary>
	/// Stateless helper: every member is static and builds new dashboard objects on each call.
	/// </summary>
	internal static class BatchProcessorDashboardGenerator
	{
		/// <summary>
		/// Builds the summary page: an optional runtime warning, then the "Instances" header, then
		/// one listing panel per configured instance, each fed the model found by its instance id.
		/// </summary>
		internal static StatusDashboard CreateSummaryDashboard(
			IEnumerable<ConfiguredInstanceData<DiscoveryConfiguration>> configuredInstances,
			IInstanceModelManager instanceModelManager,
			Guid applicationGuid,
			Guid serviceGuid,
			IApplicationContext applicationContext, 
			IBatchProcessorApplication application)
		{
			var dashboard = new StatusDashboard();

			BatchProcessorDashboardGeneratorHelper.AddDotNetFrameworkWarningIfNecessary(application, dashboard.Contents);

			// Add the headers.
			dashboard.Contents.Add(CreateSummaryHeader());

			// OrderBy is a stable sort, so instances with equal display names keep their input
			// order and the page order is the same on every refresh.
			foreach (var instance in configuredInstances.OrderBy(x => x.Configuration.DisplayName))
			{
				// configHasErrors is always false here, because the summary never checks
				// validation findings; passing non-empty GUIDs selects compact mode.
				dashboard.Contents.Add(
					CreateInstanceListing(
						instance,
						instanceModelManager.GetInstanceModel(instance.InstanceId),
						applicationGuid,
						serviceGuid,
						applicationContext,
						false
					)
				);
			}

			return dashboard;
		}

		internal static DashboardList CreateSummaryHeader()
		{
			// A list with no items of its own; its only entry is the add command.
			return new DashboardList()
			{
				Title = "Instances",
				Commands =
				{
					// Adds an "Add a new instance..." command that opens the vault configuration with a new instance.
					DashboardHelper.CreateDomainCommand("Add a new instance...", "AddConfiguration", "")
				}
			};
		}

		/// <summary>
		/// Joins three GUIDs in "N" format (32 hex digits, no hyphens) with dots, giving a
		/// 98-character id. instanceId must parse as a Guid, or Guid.Parse throws FormatException.
		/// </summary>
		internal static string GetDomainId(Guid applicationGuid, Guid serviceGuid, string instanceId)
		{
			return $"{applicationGuid.ToString("N")}.{serviceGuid.ToString("N")}.{Guid.Parse(instanceId).ToString("N")}";
		}

		/// <summary>
		/// Returns raw markup (a span), not plain text, so callers must write it without encoding.
		/// </summary>
		internal static string GetCurrentStateAsString(IInstanceModel instanceModel, bool idle)
		{
			// DateTime.MaxValue in LastAnalysisRestartTime means no analysis restart is recorded,
			// so the batch restart time is shown instead. Both are converted to local time.
			string timeStamp = instanceModel.State.LastAnalysisRestartTime != DateTime.MaxValue ? instanceModel.State.LastAnalysisRestartTime.ToLocalTime().ToString() : instanceModel.State.LastBatchRestartTime.ToLocalTime().ToString();
			string timeStampString = "";

			// A scheduled pause outranks job completion, and completion outranks the run state.
			if (instanceModel.State.IsInScheduledPause)
			{
				timeStampString += "<span>Scheduled Pause";
			}
			else if (instanceModel.IsJobCompleted())
			{
				timeStampString += "<span>Stopped";
			}
			else
			{
				// Running and DryRunRunning give the same text. For example, Running with idle
				// true gives "<span>Waiting for new items (Started at …)</span>".
				switch (instanceModel.State.RunState)
				{
					case RunStateEnum.Stopped:
						timeStampString += "<span>Stopped";
						break;
					case RunStateEnum.Running:
						timeStampString += "<span>";
						timeStampString += idle ? "Waiting for new items" : "Analyzing";
						timeStampString += $" (Started at {timeStamp})";
						break;
					case RunStateEnum.Error:
						timeStampString += "<span>Stopped (Error)";
						break;
					case RunStateEnum.DryRunRunning:
						timeStampString += "<span>";
						timeStampString += idle ? "Waiting for new items" : "Analyzing";
						timeStampString += $" (Started at {timeStamp})";
						break;
					case RunStateEnum.WaitingForItems:
						timeStampString += "<span>";
						timeStampString += idle ? "Waiting for new items" : "Identifying items for processing";
						timeStampString += $" (Started at {timeStamp})";
						break;
					default:
						timeStampString += "<span>Stopped";
						break;
				}
			}

			// Every branch above opens exactly one span, so this single close keeps the markup
			// balanced.
			timeStampString += "</span>";
			return timeStampString;
		}

		/// <summary>
		/// Builds one instance panel. Non-empty application and service GUIDs give the compact
		/// summary row (link plus remove command). Empty GUIDs give the detailed row with
		/// state-based control buttons and extra statistics.
		/// </summary>
		internal static DashboardPanel CreateInstanceListing(
			ConfiguredInstanceData<DiscoveryConfiguration> configuredInstance, 
			IInstanceModel instanceModel, 
			Guid applicationGuid,
			Guid serviceGuid, 
			IApplicationContext applicationContext, 
			bool configHasErrors)
		{
			var panel = new DashboardPanel();
			// Both GUIDs must be non-empty. The instance page passes Guid.Empty for both to turn
			// commands off.
			bool hasCommands = applicationGuid != Guid.Empty && serviceGuid != Guid.Empty;

			// Both flags stay false when no model is supplied.
			bool analysisCompleted = false;
			bool dryRunStartedAfterDryRun = false;

			// A direct cast throws InvalidCastException for any other model type; a null model
			// stays null.
			var instanceModelForDiscovery = (DiscoveryInstanceModel)instanceModel;

			if (instanceModel != null)
			{
				// WaitingForItems counts as analysis complete, which hides the processed and
				// modification rows further down.
				analysisCompleted = instanceModel.State.RunState == RunStateEnum.WaitingForItems;
				dryRunStartedAfterDryRun = instanceModel.State.StartedAfterDryRun;
			}

			var stringWriter = new StringWriter();
			// Disposing the writer at the end of this block finishes the output before
			// stringWriter is read at the bottom.
			using (HtmlTextWriter writer = new HtmlTextWriter(stringWriter))
			{
				writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
				writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
				writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
				// Outer bordered div, closed by the last RenderEndTag in this block.
				writer.RenderBeginTag(HtmlTextWriterTag.Div);

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "title");

				writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f0f0f0");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
				writer.AddStyleAttribute("line-height", "22px");
				// Grey title bar holding the icon, the title and the buttons; closed after the
				// button span.
				writer.RenderBeginTag(HtmlTextWriterTag.Div);

				// Status indicator.
				string stateClasses = "ui-icon ";
				string stateTitle;
				// Disabled gives grey, Error gives red, and any other status (Loaded, Enabled and
				// the rest) gives green with the title "Enabled".
				switch (configuredInstance.DomainStatusSummary.Status)
				{
					case DomainStatus.Disabled:
						stateClasses += "circle-grey";
						stateTitle = "Disabled";
						break;
					case DomainStatus.Error:
						stateClasses += "circle-red";
						stateTitle = "Error";
						break;
					default:
						stateClasses += "circle-green";
						stateTitle = "Enabled";
						break;
				}

				writer.AddAttribute(HtmlTextWriterAttribute.Class, stateClasses);
				writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
				writer.RenderBeginTag(HtmlTextWriterTag.Span);
				// The span stays empty; its CSS classes draw the coloured circle.
				writer.RenderEndTag();

				// The title gets less width when there are no commands, leaving room for the
				// control buttons on the right.
				string titleWidth = hasCommands ? "75%" : "60%";

				// Title & link to details.
				writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "16px");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
				writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Width, titleWidth);
				writer.RenderBeginTag(HtmlTextWriterTag.Span);

				// Attributes added with AddAttribute attach to the next tag opened with
				// RenderBeginTag.
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "command");
				if (!hasCommands)
				{
					// Just write the title. No hierarchy info available so we cannot be sure that this is actually a URL we should specify here. 
					writer.WriteEncodedText(stateTitle);
				}
				else
				{
					// The anchor carries the instance's dotted domain id from GetDomainId.
					writer.AddAttribute("data-selecttreenode", GetDomainId(applicationGuid, serviceGuid, configuredInstance.InstanceId));
					writer.RenderBeginTag(HtmlTextWriterTag.A);
					writer.WriteEncodedText(configuredInstance.Configuration.DisplayName);
					writer.RenderEndTag();
				}

				writer.RenderEndTag();

				writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Top, "-2px");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
				writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "right");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
				writer.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");
				writer.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
				writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
				writer.AddStyleAttribute("float", "right");
				// Right-floated span for the buttons; nowrap with ellipsis keeps it on one line.
				// Closed just before the title div.
				writer.RenderBeginTag(HtmlTextWriterTag.Span);

				// Show the buttons related to instance control.
				if (hasCommands)
				{
					writer.AddAttribute(HtmlTextWriterAttribute.Class, "command");
					// The command name ends in the instance GUID in "N" format, for example
					// RemoveConfiguration_ followed by 32 hex digits; a non-GUID InstanceId throws
					// here.
					writer.AddAttribute(
						"data-command", 
						$"RemoveConfiguration_{Guid.Parse(configuredInstance.InstanceId).ToString("N")}"
					);
					writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "12px");
					writer.RenderBeginTag(HtmlTextWriterTag.A);
					writer.Write("Remove this instance...");
					writer.RenderEndTag();
				}
				else
				{
					// Buttons appear only when the configuration is enabled, at least one
					// repository is active, no scheduled pause is on, and validation found no
					// error or warning.
					if (configuredInstance.Configuration.Enabled
						&& IsAtLeastOneRepoActive(instanceModel) 
						&& !instanceModel.State.IsInScheduledPause
						&& !configHasErrors)
					{
						// Add control buttons based on the state of the configuration.
						var commands = new List<Tuple<string, string, string>>();
						// Each tuple is (CSS class, label, command). A completed job offers
						// Evaluate, Start and Restart whatever its run state is.
						if(instanceModel.IsJobCompleted())
						{
							commands.Add(Tuple.Create(
								"command",
								"Evaluate",
								CommandHelper.GetActionCommand("DryRun")
							));
							commands.Add(Tuple.Create(
								"command",
								"Start",
								CommandHelper.GetActionCommand("Start")
							));
							commands.Add(Tuple.Create(
								"command",
								"Restart",
								CommandHelper.GetActionCommand("Restart")
							));
						}
						else
						{
							switch (instanceModel.State.RunState)
							{
								case RunStateEnum.Running:
									commands.Add(Tuple.Create(
										"command",
										"Stop",
										CommandHelper.GetActionCommand("Pause")
									));
									// When outdated applications are present, the Restart tuple
									// gets an empty class instead of "command", which the branch
									// comment says disables the button.
									if (instanceModel.State.OutdatedApplications.Count > 0)
									{
										// Outdated applications detected, then disable restart.
										commands.Add(Tuple.Create(
											"",
											"Restart",
											CommandHelper.GetActionCommand("Restart")
										));
									}
									else
									{
										commands.Add(Tuple.Create(
											"command",
											"Restart",
											CommandHelper.GetActionCommand("Restart")
										));
									}
									break;
								case RunStateEnum.Stopped:
									commands.Add(Tuple.Create(
										"command",
										"Evaluate",
										CommandHelper.GetActionCommand("DryRun")
									));
									// Here the disabled Start also has an empty command, not only
									// an empty class.
									if (instanceModel.State.OutdatedApplications.Count > 0)
									{
										// Outdated applications detected, then disable start.
										commands.Add(Tuple.Create(
											"",
											"Start",
											""
										));
									}
									else
									{
										commands.Add(Tuple.Create(
											"command",
											"Start",
											CommandHelper.GetActionCommand("Start")
										));
									}
									break;
								case RunStateEnum.DryRunRunning:
									commands.Add(Tuple.Create(
										"command",
										"Stop",
										CommandHelper.GetActionCommand("Pause")
									));
									commands.Add(Tuple.Create(
										"command",
										"Restart",
										CommandHelper.GetActionCommand("Restart")
									));
									break;
								case RunStateEnum.Error:
									commands.Add(Tuple.Create(
										"command",
										"Restart",
										CommandHelper.GetActionCommand("Restart")
									));
									break;
								// WaitingForItems sends "Stop" while Running and DryRunRunning
								// send "Pause". A run state with no case here adds no buttons.
								case RunStateEnum.WaitingForItems:
									commands.Add(Tuple.Create(
										"command",
										"Stop",
										CommandHelper.GetActionCommand("Stop")
									));
									break;
							}
						}

						// Buttons are written in list order, so the order of the Add calls is the
						// order shown on screen.
						foreach (var buttonInfo in commands)
                        {
							BatchProcessorDashboardGeneratorHelper.AddButton(
								writer, 
								buttonInfo.Item1, 
								buttonInfo.Item2,
								buttonInfo.Item3);
						}
					}
				}

				writer.RenderEndTag(); // span
				writer.RenderEndTag(); // div

				// An error status shows only this encoded message and skips the whole statistics
				// table.
				if (configuredInstance.DomainStatusSummary.Status == DomainStatus.Error)
				{
					writer.WriteEncodedText($"Check configuration and/or log messages for errors. Reported error: {configuredInstance.DomainStatusSummary.Description}");
				}
				else if (configuredInstance.DomainStatusSummary.Status == DomainStatus.Loaded || configuredInstance.DomainStatusSummary.Status == DomainStatus.Enabled)
				{
					// An instance is idle once its last analyzed object is at least 30 seconds
					// old, measured against UtcNow. For example, 45 seconds gives 0.75 minutes, so
					// it is idle.
					bool idling = (DateTime.UtcNow - instanceModel.State.ObjectAnalyzedLastTime).TotalMinutes >= 0.5;

					writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "16px");
					writer.RenderBeginTag(HtmlTextWriterTag.Div);

					writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "small");
					// Two-column table: bold labels on the left, values on the right, one row per
					// statistic.
					writer.RenderBeginTag(HtmlTextWriterTag.Table);
					writer.RenderBeginTag(HtmlTextWriterTag.Tbody);

						// Status row header.
						writer.RenderBeginTag(HtmlTextWriterTag.Tr);
						{
							writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
							writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
							writer.RenderBeginTag(HtmlTextWriterTag.Td);

							writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
							writer.RenderBeginTag(HtmlTextWriterTag.Span);

							writer.Write("Status:");
							writer.RenderEndTag();
							writer.RenderEndTag();
						}

						// Status row value.
						{
							writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
							writer.RenderBeginTag(HtmlTextWriterTag.Td);

							// Check whether we have at least one target repository enabled for analysis.
							if (IsAtLeastOneRepoActive(instanceModel))
							{
								// Written without encoding because GetCurrentStateAsString returns
								// span markup.
								writer.Write(GetCurrentStateAsString(instanceModel, idling));
							}
							else
							{
								writer.Write("No target repository to use for analysis.");
							}

							writer.RenderEndTag();
						}
						writer.RenderEndTag();

						// Read once; both values are reused by several rows below.
						long itemsToProcess = instanceModel.State.ObjectsToEvaluateCount;
						long itemsAnalyzed = instanceModel.State.ObjectsAnalyzedSinceRestart;

						// When the analysis is complete, do not show the analyzed amounts anymore.
						if (!analysisCompleted)
						{
							// Processed row header.
							writer.RenderBeginTag(HtmlTextWriterTag.Tr);
							// Byte size is formatted once and used by both forms of the processed
							// value.
							string itemsByteSize = ByteStringHelper.ConvertBytesToFormattedString(instanceModel.State.BytesOfFilesAnalyzedSinceRestart);
							{
								writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
								writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
								writer.RenderBeginTag(HtmlTextWriterTag.Td);

								writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
								writer.RenderBeginTag(HtmlTextWriterTag.Span);

								writer.Write("Processed:");
								writer.RenderEndTag();
								writer.RenderEndTag();
							}

							// Processed row value.
							{
								string itemsAnalyzedString = FormatHelper.ToSimpleLocalNumberFormat(itemsAnalyzed);

								writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
								writer.RenderBeginTag(HtmlTextWriterTag.Td);

								// When started after a dry run, display the total amount of objects as well.
								if (dryRunStartedAfterDryRun && itemsAnalyzed <= itemsToProcess)
								{
									// Shown as "analyzed / total" only after a dry run and only
									// while the analyzed count has not passed the total. For
									// example, 250 of 1000 gives "250 / 1000 items", with numbers
									// in the local format.
									string totalAmountOfItems = FormatHelper.ToSimpleLocalNumberFormat(itemsToProcess);
									writer.Write($"{itemsAnalyzedString} / {totalAmountOfItems} items ({itemsByteSize})");
								}
								else
								{
									// Singular only for exactly 1; 0 reads "0 items".
									writer.Write($"{itemsAnalyzedString}{(itemsAnalyzed == 1 ? " item " : " items ")}({itemsByteSize})");
								}

								writer.RenderEndTag();
							}
							writer.RenderEndTag();

							// Changed items row header.
							writer.RenderBeginTag(HtmlTextWriterTag.Tr);
							{
								writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
								writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
								writer.RenderBeginTag(HtmlTextWriterTag.Td);

								writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
								writer.RenderBeginTag(HtmlTextWriterTag.Span);

								writer.Write("Modifications since restart:");
								writer.RenderEndTag();
								writer.RenderEndTag();
							}

							// Changed items row value.
							{
								string changedItemsSinceRestartString = FormatHelper.ToSimpleLocalNumberFormat(instanceModel.State.ObjectsChangedSinceRestart);

								writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
								writer.RenderBeginTag(HtmlTextWriterTag.Td);

								// Same rule: only a count of exactly 1 is singular.
								writer.Write($"{changedItemsSinceRestartString}{(instanceModel.State.ObjectsChangedSinceRestart == 1 ? " item" : " items")}");

								writer.RenderEndTag();
							}
							writer.RenderEndTag();
						}

						// Show the rate of analysis while the instance is processing items.
						if (!hasCommands
							&& !idling
							&& !analysisCompleted
							&& !instanceModel.State.JobComplete)
						{
							// The rate appears only in detailed mode while the instance is busy,
							// not idle, not complete and not job-complete.
							string objectsPerMinute = FormatHelper.ToSimpleLocalNumberFormat(instanceModelForDiscovery.BatchProcessingObjectPerMinute());

							writer.RenderBeginTag(HtmlTextWriterTag.Tr);
							{
								writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
								writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
								writer.RenderBeginTag(HtmlTextWriterTag.Td);

								writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
								writer.RenderBeginTag(HtmlTextWriterTag.Span);

								writer.Write("Rate of progress:");
								writer.RenderEndTag();
								writer.RenderEndTag();
							}

							{
								writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
								writer.RenderBeginTag(HtmlTextWriterTag.Td);

								writer.Write($"{objectsPerMinute} items per minute");

								writer.RenderEndTag();
							}
							writer.RenderEndTag();
						}

						// Display the amount of objects that match the filter.
						if (itemsToProcess > 0)
						{
							// The filter-match row appears only when the count is positive, so 0
							// shows no row.
							writer.RenderBeginTag(HtmlTextWriterTag.Tr);
							{
								writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
								writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
								writer.RenderBeginTag(HtmlTextWriterTag.Td);

								writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
								writer.RenderBeginTag(HtmlTextWriterTag.Span);

								writer.Write("Items that match the filter:");
								writer.RenderEndTag();
								writer.RenderEndTag();
							}

							{
								string itemsToProcessString = FormatHelper.ToSimpleLocalNumberFormat(itemsToProcess);

								writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px");
								writer.RenderBeginTag(HtmlTextWriterTag.Td);

								writer.Write($"{itemsToProcessString}{(itemsToProcess == 1 ? " item" : " items")}");

								writer.RenderEndTag();
							}
							writer.RenderEndTag();
						}

					writer.RenderEndTag(); // tbody
					writer.RenderEndTag(); // table

					// The reporting url should only be shown if it was loaded in the batch processors state read.
					if (instanceModel != null && !hasCommands)
					{
						// The evaluation link takes priority: the scenario link is checked only
						// when no evaluation link is set. Either is shown only in the Stopped or
						// Running state.
						InstanceState state = (InstanceState)instanceModelForDiscovery.State;
						if (state.EvaluationReportLink != null)
                        {
							if (state.RunState == RunStateEnum.Stopped || state.RunState == RunStateEnum.Running)
							{
								writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
								writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
								writer.RenderBeginTag(HtmlTextWriterTag.Div);
								writer.Write("Report: " + state.EvaluationReportLink);
								writer.RenderEndTag();
							}
						}
						else if (state.ScenarioReportLink != null)
                        {
							if (state.RunState == RunStateEnum.Stopped || state.RunState == RunStateEnum.Running)
							{
								writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 6px 6px 0");
								writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "top");
								writer.RenderBeginTag(HtmlTextWriterTag.Div);
								writer.Write("Report: " + state.ScenarioReportLink);
								writer.RenderEndTag();
							}
						}
					}

					// The note about the report URL appears only in RunOnlyOnce execution mode.
					if (configuredInstance.Configuration.ExecutionMode == ExecutionModeType.RunOnlyOnce)
					{
						writer.RenderBeginTag(HtmlTextWriterTag.Span);
						writer.Write("If you use the processing mode \"Monitor for new items after analysis is complete\", stop the service to get an updated report URL.");
						writer.RenderEndTag();
					}

					writer.RenderEndTag(); // div
				}
				writer.RenderEndTag();
			}

			// Wraps the finished markup; the writer has already been disposed above.
			panel.InnerContent = new DashboardCustomContent(stringWriter.ToString());
			return panel;
		}

		/// <summary>
		/// Builds the per-instance page: runtime and outdated-application warnings, the header, the
		/// detailed listing (empty GUIDs) and the diagnostic message panel, refreshed every 10
		/// seconds.
		/// </summary>
		internal static StatusDashboard CreateInstanceDashboard(
			Service service,
			string instanceId, 
			ConfiguredInstanceData<DiscoveryConfiguration> configuredInstanceData,
			IInstanceModel instanceModel,
			IOperationContext operationContext = null)
		{
			service.ApplicationContext.ServerAccess.GetServerBinaryExecutionMode();

			var dashboard = new StatusDashboard();

			var application = service.VaultApplication as Application;

			// Errors and warnings related to the runtime environment.
			BatchProcessorDashboardGeneratorHelper.AddDotNetFrameworkWarningIfNecessary(application, dashboard.Contents);
			// Passes the outdated-application list and whether the installed applications were
			// read, so the helper can decide which warning to add.
			BatchProcessorDashboardGeneratorHelper.AddOutdatedApplicationsWarningsIfNecessary(dashboard.Contents, "M-Files Discovery", instanceModel.State.OutdatedApplications, application.ApplicationContext, instanceModel.State.SuccessfullyRetrievedInstalledVaultApps);

			// Warnings count here as well as errors; either one hides the control buttons in the
			// listing.
			bool configurationHasErrors = service
				.GetValidationFindings(operationContext, instanceId, configuredInstanceData.Configuration)
				.Any(x => x.Type == ValidationFindingType.Error || x.Type == ValidationFindingType.Warning);

			// Page title.
			dashboard.Contents.Add(CreateInstanceHeader(configuredInstanceData, instanceModel));

			// Full instance listing.
			var instanceListing = CreateInstanceListing(
				configuredInstanceData,
				instanceModel,
				Guid.Empty,
				Guid.Empty,
				service.ApplicationContext,
				configurationHasErrors
			);
			// The listing comes after the header and before the message panel; the order of the
			// Add calls sets the order on the page.
			dashboard.Contents.Add(instanceListing);

			// Display the diagnostic queue data.
			dashboard.Contents.Add(CreateMsgQueuePanel(instanceId, configuredInstanceData, instanceModel));

			// Make the dashboard automatically update itself.
			dashboard.RefreshInterval = 10;

			// The dashboard is returned with a refresh interval of 10.
			return dashboard;
		}

		/// <summary>
		/// Creates a general header for the instance.
		/// </summary>
		/// <param name="configuredInstanceData"></param>
		/// <param name="instanceModel"></param>
		/// <returns></returns>
		internal static DashboardPanel CreateInstanceHeader(
			ConfiguredInstanceData<DiscoveryConfiguration> configuredInstanceData, 
			IInstanceModel instanceModel)
		{
			var panel = new DashboardPanel();

			var stringWriter = new StringWriter();
			using (HtmlTextWriter writer = new HtmlTextWriter(stringWriter))
			{
				writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "500");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "#130e08");
				writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "16px");
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
				// The display name and instance id are HTML-encoded, so markup characters in them
				// show as text.
				writer.WriteEncodedText($"Instance: {configuredInstanceData.Configuration.DisplayName}");
				writer.RenderEndTag();

				writer.RenderBeginTag(HtmlTextWriterTag.Div);
				writer.WriteEncodedText($"ID: {configuredInstanceData.InstanceId}");
				writer.RenderEndTag();
			}

			panel.InnerContent = new DashboardCustomContent(stringWriter.ToString());
			return panel;          
		}

		/// <summary>
		/// True when vault indexing is enabled. Otherwise true only if some external repository
		/// configuration is enabled, so an empty list gives false. The casts throw if the model or
		/// configuration has another type.
		/// </summary>
		private static bool IsAtLeastOneRepoActive(IInstanceModel model)
		{
			var config = (TargetConfiguration)((DiscoveryInstanceModel)model).Configuration.TargetConfiguration;

			if(!config.VaultIndexingConfiguration.Enabled)
            {
				return config.ExternalRepositoryIndexingConfigurations.Any(x => x.Enabled);
			}

			return true;
		}

		/// <summary>
		/// Lists the queued diagnostic messages newest first, each split into a grey timestamp line
		/// and a black text line.
		/// </summary>
		internal static DashboardPanel CreateMsgQueuePanel(string instanceId, 
			ConfiguredInstanceData<DiscoveryConfiguration> configuredInstanceData,
			IInstanceModel instanceModel)
		{
			var dashboardPanel = new DashboardPanel();

			// Holds the model's monitor while the queue is read; this only excludes code that
			// locks the same object.
			lock(instanceModel)
			{
				// The title begins with QueueLength, which can differ from the number of messages
				// actually rendered.
				dashboardPanel.Title = instanceModel.DashboardData.QueueLength.ToString() + " Most Recent Diagnostic Log Messages (Sorted From Newest to Oldest)";
				string content = "<div style='width:100%; background:white;'>";

				// The queue is reversed to match the newest-to-oldest order named in the title.
				foreach (string message in Enumerable.Reverse<string>(instanceModel.DashboardData.MsgQueue))
				{
					// Need to escape HTML in messages
					string timeStamp = "";
					string rest = "";
					try
					{
						// The first 20 characters are the timestamp and the rest is the text. A
						// message shorter than 20 characters makes Substring throw and is skipped;
						// exactly 20 gives empty text.
						timeStamp = message.Substring(0, 20);
						rest = message.Substring(20, message.Length - 20);
						// Both parts are HTML-encoded before they are joined into the markup.
						content += "<div><span style='color: gray;'>" + WebUtility.HtmlEncode(timeStamp) + "</span><br/>";
						content += "<span style='color: black;'>" + WebUtility.HtmlEncode(rest) + "</span></div><br/>";
					}
					catch (Exception)
					{
						// The message is too short to hold a timestamp.
					}
				}
				// Closes the white wrapper div, which is still written when no message renders.
				content += "</div>";
				dashboardPanel.InnerContent = new DashboardCustomContent(content);				
			}
			return dashboardPanel;
		}
	}
}
