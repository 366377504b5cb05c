/*
 * Builds the status dashboard for the metadata predictor service as a WideStatusDashboard, filling
 * its content collection in a fixed order. CreateInstanceDashboard first adds a .NET Framework
 * version warning. When a data provider exists, it then adds warnings about outdated vault apps,
 * the classifier model state and configuration errors. After that come a fixed description panel,
 * a capped-table warning, the status panel and the diagnostic message panel. Most warning helpers
 * return early unless an application feature flag is on, and each reads the flags through its own
 * new ApplicationFlaggedFeatures. The HTML panels are written with HtmlTextWriter into a
 * StringWriter and wrapped as custom content.
 */
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Framework.Utilities;
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using CyviRel.ServerBackends.MetadataPredictor.Client;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.SmartMetadata.Dashboard.Model;
using CyviRel.SmartMetadata.Dashboard.Panel;
using SolviVio.Configuration.Domain.Dashboards;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Xml;
using static CyviRel.SmartMetadata.Dashboard.MetadataPredictorDashboardGenerator;

namespace CyviRel.SmartMetadata.Dashboard
{
	internal static class MetadataPredictorDashboardGenerator
	{
		/// <summary>
		/// Generates the instance dashboard for the service.
		/// </summary>
		/// <returns></returns>
		internal static StatusDashboard CreateInstanceDashboard(MetadataPredictorApplication application, IDashboardDataProvider provider)
		{
			// WideStatusDashboard is used instead of the base type so that the generated XML
			// carries a width style on its root element.
			var statusDashboard = new WideStatusDashboard()
			{
				// By default, the status dashboards are refreshed every five seconds.
				RefreshInterval = 10,
				// The refresh action will create a new InstanceDashboard so that the model statuses are up-to-date.
				UpdateCommand = MetadataPredictorIntelligenceService.ActionRefreshDashboardCmd,	
			};

			// Warn about the .NET version used.
			DotNetFrameworkDetection.DotNetVersion requiredDotNetVersion = MetadataPredictorApplication.MinimumRequiredDotNetFrameworkVersion;
			DotNetFrameworkDetection.DotNetVersion installedDotNetVersion = application.InstalledDotNetFrameworkVersion;
			// Relies on the DotNetVersion enum being ordered oldest to newest; Unknown
			// must sort below every real version to trigger this warning.
			if (installedDotNetVersion < requiredDotNetVersion)
			{
				var friendlyName = "M-Files Smart Metadata";
				// The installed-version part of the message has two wordings: for NotFoundRequired
				// it only says the version is older than the threshold named in the text,
				// otherwise it names the installed version through GetDotNetFrameworkAsString.
				statusDashboard.Contents.Add(
					IntelligenceServiceDashboardGenerator.CreateWarningPanel(
						$"{friendlyName} requires Microsoft .NET Framework {DotNetFrameworkDetection.GetDotNetFrameworkAsString(requiredDotNetVersion)} or later. The newest version found on this computer is "
						+ (installedDotNetVersion == DotNetFrameworkDetection.DotNetVersion.NotFoundRequired ? "older than Microsoft .NET Framework 4.5. " : $"Microsoft .NET Framework {DotNetFrameworkDetection.GetDotNetFrameworkAsString(installedDotNetVersion)}. ")
						+ "Please refer to the \"" + friendlyName + " - Getting Started\" document on how to upgrade."));
			}

			// With a null provider the data-based warnings are skipped because they read
			// provider.DashboardData directly; the description panel, the threshold check and the
			// status panel are still added.
			if (provider != null)
			{
				AddOutdatedApplicationsWarningsIfNecessary(statusDashboard.Contents, provider.DashboardData.OutdatedApplications, application.ApplicationContext);
				WarnClassifierModelStatusIfNecessary(statusDashboard.Contents, provider.DashboardData, application.ApplicationContext);
				WarnConfigurationErrorsIfNecessary(statusDashboard.Contents, provider.DashboardData.HasConfigurationErrors, application.ApplicationContext);
			}

			// Warn about the product not yet set up and provide reference for further info.
			statusDashboard.Contents.Add(CreateDescriptionPanel());

			// Warn about the status count threshold exceeded.
			WarnStatusThresholdExceededIfNecessary(provider, statusDashboard.Contents);
			
			statusDashboard.AddContent(new SimpleStatusPanel(provider));
			// MessageQueuePanel dereferences provider.DashboardData in its constructor, so it is
			// only built when a provider exists.
			if (provider != null)
			{
				statusDashboard.Contents.Add(new MessageQueuePanel(provider));
			}

			return statusDashboard;
		}

		/// <summary>
		/// Adds at most one warning, and only when the
		/// V56766_SmartMetadataAnyClassificationProperty flag is on and the data reports
		/// configuration errors.
		/// </summary>
		private static void WarnConfigurationErrorsIfNecessary(DashboardContentCollection contents, bool hasConfigurationErrors, CyviRel.Extensibility.Applications.IApplicationContext applicationContext)
		{
			var appFeatures = new ApplicationFlaggedFeatures(applicationContext);
			if (!appFeatures.V56766_SmartMetadataAnyClassificationProperty)
				return;

			if (hasConfigurationErrors)
			{
				contents.Add(
					IntelligenceServiceDashboardGenerator.CreateWarningPanel(
						$"The M-Files Smart Metadata intelligence service has an invalid configuration. Please review and correct the configuration. Note that configuration issues may also result from changes in the vault metadata structure."));
			}
		}

		/// <summary>
		/// Adds at most one warning, chosen by ClassifierRetrievalState, and states other than the
		/// four tested add nothing. The same feature flag as the configuration warning gates it.
		/// </summary>
		private static void WarnClassifierModelStatusIfNecessary(DashboardContentCollection contents, MetadataPredictorDashboardData data, CyviRel.Extensibility.Applications.IApplicationContext applicationContext)
		{
			var appFeatures = new ApplicationFlaggedFeatures(applicationContext);
			if (!appFeatures.V56766_SmartMetadataAnyClassificationProperty)
				return;

			if (data.ClassifierRetrievalState == ClassifierModelRetrievalState.Error)
			{
				contents.Add(IntelligenceServiceDashboardGenerator.CreateWarningPanel(
					"The service couldn't get the status of the classification model for the property specified in the Classification Property setting due to an error. Review the configuration of the M-Files Smart Classifier Background Tasks service."));
			}
			else if (data.ClassifierRetrievalState == ClassifierModelRetrievalState.NoModelAvaliable)
			{
				contents.Add(IntelligenceServiceDashboardGenerator.CreateWarningPanel(
					"There is no classification model available for the property specified in the Classification Property setting. Review the configuration of the M-Files Smart Classifier Background Tasks service."));
			}
			else if (data.ClassifierRetrievalState == ClassifierModelRetrievalState.CanNotBeResolved)
			{
				contents.Add(IntelligenceServiceDashboardGenerator.CreateWarningPanel(
					"An error occurred when service tried to use the classification model for the property specified in the Classification Property setting. Review the configuration of the M-Files Smart Classifier Background Tasks service."));
			}
			else if (data.ClassifierRetrievalState == ClassifierModelRetrievalState.Success)
			{
				// For Success a warning appears only if GetLowAccuracyClasses yields names; for
				// example "A" and "B" give "These classes have low accuracy: A, B."
				IEnumerable<string> lowPerformanceClasses = data.GetLowAccuracyClasses();
				if (lowPerformanceClasses.Any())
					contents.Add(IntelligenceServiceDashboardGenerator.CreateWarningPanel($"These classes have low accuracy: {string.Join(", ", lowPerformanceClasses)}."));
			}
		}

		/// <summary>
		/// Says how many statuses are hidden when the table is capped, split into trained (Success,
		/// Rule) and not trained (Error, NotEnoughSamples, Invalid).
		/// </summary>
		private static void WarnStatusThresholdExceededIfNecessary(IDashboardDataProvider provider, DashboardContentCollection contents)
		{
			/*
			 * Show warning if either model status type warning is set.
			 */
			if (provider != null && (provider.DashboardData?.ModelStatusWarning ?? false))
			{
				// The opening sentence is always present, and the rest depends on how many hidden
				// statuses fall into the two counts.
				var warning = new StringBuilder("There are too many property statuses to display in the table below. ");

				// The counts come from HiddenStatuses, the entries left out of the capped table; a
				// null list leaves both counts at zero.
				int trainedCount = 0;
				int notTrainedCount = 0;
				// Queued and Training statuses fall through the switch and go into neither
				// count.
				if (provider != null && provider.DashboardData?.HiddenStatuses != null)
				{
					foreach (var status in provider.DashboardData.HiddenStatuses)
					{
						switch (status.Status)
						{
							case StatusType.Success:
							case StatusType.Rule:
								trainedCount++;
								break;
							case StatusType.Error:
							case StatusType.NotEnoughSamples:
							case StatusType.Invalid:
								notTrainedCount++;
								break;
						}
					}
				}

				// Example: two hidden Success entries and one Error give "2 successfully trained
				// properties and 1 unsuccessfully trained property are not shown."; a single
				// hidden Rule entry gives "1 successfully trained property is not shown."
				if (trainedCount > 0 || notTrainedCount > 0)
				{
					if (trainedCount > 0)
					{
						warning.Append(trainedCount.ToString() + " successfully trained " + (trainedCount == 1 ? "property" : "properties"));
					}

					// The conjunction is written only when both parts were written, so a single
					// part never carries a dangling "and".
					if (trainedCount > 0 && notTrainedCount > 0)
					{
						warning.Append(" and ");
					}

					if (notTrainedCount > 0)
					{
						warning.Append(notTrainedCount.ToString() + " unsuccessfully trained " + (notTrainedCount == 1 ? "property" : "properties"));
					}
					// The verb agrees with the combined total, so a total of 1 gives "is" and
					// anything larger gives "are".
					warning.Append(" " + (trainedCount + notTrainedCount == 1 ? "is" : "are") + " not shown.");
				}
				else
				{
					// Reached when no hidden status lands in either count, for example when all
					// are Queued or Training or the list is null. The text then falls back to the
					// configured DashboardStatusLimit, so 50 gives "Only the first 50 properties
					// are shown." provider.CustomConfiguration is read here without a null check.
					warning.Append("Only the first " + string.Format("{0} properties are shown.", provider.CustomConfiguration.DashboardStatusLimit));
				}

				contents.Add(IntelligenceServiceDashboardGenerator.CreateWarningPanel(warning.ToString()));
			}
		}
		/// <summary>
		/// The panel's HTML is fixed text, and it is added on every refresh regardless of provider
		/// or service state.
		/// </summary>
		private static SolviVio.Configuration.Domain.Dashboards.DashboardPanel CreateDescriptionPanel()
		{
			return new SolviVio.Configuration.Domain.Dashboards.DashboardPanel()
			{
				Title = "Description",
				InnerContent = new SolviVio.Configuration.Domain.Dashboards.DashboardCustomContent(
													 "<p>This intelligence service provides metadata suggestions based on document content analysis and previously entered metadata.</p>" +
													 "<p>To set up the service, you first need to define how suggestions are mapped to your vault properties via the general settings section.</p>" +
													 "<p>In addition to this, the M-Files Knowledge Graph must be installed and running.</p>" +
													 "<p>Once this has been done, the service will begin training for those properties and the service will only be able to generate suggestions for a given property when training has completed.</p>"
													)
			};
		}

		/// <summary>
		/// Extends the base dashboard only to add a style attribute to the generated XML.
		/// </summary>
		class WideStatusDashboard : StatusDashboard
		{
			public override XmlDocument Generate()
			{
				var doc = base.Generate();
				// Only an element in the first position gets the style. If base.Generate puts
				// another node type first, such as an XML declaration, the document is returned
				// unchanged.
				if (doc.FirstChild is XmlElement elem)
				{
					// Specify the style for the document's root element so that the VAF page uses the whole available width.
					elem.SetAttribute("style", "max-width:1000px;");
				}

				return doc;
			}
		}

		/// <summary>
		/// Adds one untitled panel listing outdated vault apps, gated by the
		/// F46393_VaultAppDependencies flag. Nothing is added for an empty sequence, and
		/// outOfDateApps must not be null because Any is called on it directly.
		/// </summary>
		private static void AddOutdatedApplicationsWarningsIfNecessary(DashboardContentCollection contents, System.Collections.Generic.IEnumerable<CyviRel.Extensibility.Applications.ApplicationInfo> outOfDateApps, CyviRel.Extensibility.Applications.IApplicationContext applicationContext)
		{
			var appFeatures = new ApplicationFlaggedFeatures(applicationContext);
			if (!appFeatures.F46393_VaultAppDependencies)
				return;

			if (outOfDateApps.Any())
			{
				// Names are collected as "Name (Version)" strings before rendering. Each is later
				// passed through WriteEncodedText, so markup characters in app names are escaped.
				List<string> appNamesAndVersions = new List<string>();

				StringWriter stringWriter = new StringWriter();

				using (HtmlTextWriter writer = new HtmlTextWriter(stringWriter))
				{
					foreach (var app in outOfDateApps)
					{
						appNamesAndVersions.Add($"{app.Name} ({app.Version})");
					}

					// HtmlTextWriter queues style and attribute calls and applies them to the next
					// RenderBeginTag, so these five styles land on the outer div.
					writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f1f1f1");
					writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 12px");
					writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
					writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "13px");
					writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "400");
					writer.RenderBeginTag(HtmlTextWriterTag.Div);

					// This empty span exists only to hold the icon classes and the spacing beside
					// the heading text.
					writer.AddAttribute(HtmlTextWriterAttribute.Class, "ui-icon ui-icon-medium ui-icon-warning-alt");
					writer.AddStyleAttribute(HtmlTextWriterStyle.Margin, "0 6px 0 0");
					writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
					writer.AddStyleAttribute("line-height", "24px");
					writer.RenderBeginTag(HtmlTextWriterTag.Span);
					writer.RenderEndTag();

					writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
					writer.AddStyleAttribute("line-height", "24px");
					writer.RenderBeginTag(HtmlTextWriterTag.Span);
					writer.WriteEncodedText(@"Please update these vault apps for M-Files Smart Metadata to work correctly:");
					writer.RenderEndTag();

					// Each RenderBeginTag is matched by a RenderEndTag in reverse order: each li
					// inside the ul, then the ul, then the outer div.
					writer.RenderBeginTag(HtmlTextWriterTag.Ul);
					foreach (string appNameAndVersion in appNamesAndVersions)
					{
						writer.RenderBeginTag(HtmlTextWriterTag.Li);
						writer.WriteEncodedText(appNameAndVersion);
						writer.RenderEndTag();
					}
					writer.RenderEndTag();

					writer.RenderEndTag(); // Close parent container
				}

				// The writer has finished inside the using block, so the StringWriter now holds
				// the complete HTML fragment.
				contents.Add(
					new DashboardPanel()
					{
						InnerContent = new DashboardCustomContent(stringWriter.ToString())
					}
				);
			}
		}
	}
}
