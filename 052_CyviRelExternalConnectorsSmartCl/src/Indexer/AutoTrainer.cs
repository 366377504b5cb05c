/*
 * Trains a remote text classifier from vault documents, using the items of one lookup property's
 * value list as the labels. The host reaches the trainer through IndexObjects, which calls
 * RequestTraining. RequestTraining checks the in-progress flag and the retrain interval, rebuilds
 * the label list and starts TrainAsync without awaiting it. TrainAsync filters each label by
 * object counts, samples recent and then older documents at random, and streams their extracted
 * text to a gRPC client that AsyncLazy creates once. Background loops for health and remote model
 * status write into the shared DashboardData, and every task watches one linked cancellation token
 * that CancelTasks and Dispose fire.
 */
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.Common;
using CyviRel.Extensibility.IntelligenceServices;
using MFilesAPI;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CyviRel.SmartClassifier;
using System.Xml.Serialization;
using CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard;
using Google.Protobuf;
using CyviRel.ServerBackends.ClassifierClient;
using CyviRel.ExternalConnectors.SmartClassifier.Analytics;
using CyviRel.AIVaultAppFramework.Analytics;
using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.SmartClassifier.Analytics;
using CyviRel.ServerBackends.Common.Utils;
using System.Text;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer
{
	/// <summary>
	/// Deriving from MarshalByRefObject lets callers in another application domain use an instance
	/// through a proxy.
	/// </summary>
	public class AutoTrainer : MarshalByRefObject, IObjectIndexer, IAutoTrainer, IDisposable
	{
		public string Id { get; protected set; }
		public ObjectIndexerConfiguration Configuration { get; protected set; } = new ObjectIndexerConfiguration();
		/// <summary>
		/// Set once by the constructor. PropertyDefId picks the lookup property whose value list
		/// supplies the labels, and DisplayName names the model on the classifier service.
		/// </summary>
		public ClassifierMultiIndexerConfiguration classifyConfiguration;
		/// <summary>
		/// Upper bound on documents collected per label. CollectVaultFiles also caps its vault
		/// search at ten times this value.
		/// </summary>
		public uint TargetTrainingSamplesPerClass { get; set; } = 112;
		/// <summary>
		/// A label with fewer classifiable objects than this is rejected by CanBeClassified. The
		/// constructor also copies this value to the dashboard.
		/// </summary>
		public uint MinimumTrainingSamplesPerClass { get; set; } = 23;
		/// <summary>
		/// Minimum ratio of classifiable objects to all counted objects. For example, 30 of 50
		/// gives 0.6 and passes, while 20 of 50 gives 0.4 and fails.
		/// </summary>
		public double MinimumClassifiableObjectsPortion { get; set; } = 0.5;
		/// <summary>
		/// Copied from configuration.FMeasure and passed unchanged to TrainBatchAsync.
		/// </summary>
		public double FMeasureThreshold { get; set; }
		/// <summary>
		/// Only the status poll in UpdateModelStatusAsync reads this; TrainAsync sends its own
		/// local language value.
		/// </summary>
		public string Language { get; set; } = "en-US";
		public bool IsClassTrainer => classifyConfiguration.PropertyDefId == 100;
		// This is a list of triplets containing the following information: { Value list Id, Value list Item Id, Value list Item Label }.
		private List<ClassificationLabel> periodicallyTrainedClassLabels;
		/// <summary>
		/// Comes from the caller and may already hold state, which the constructor inspects. The
		/// training code, the health loop and the status loop all write to it.
		/// </summary>
		public ClassifierIndexerServiceDashboardData DashboardData { get; protected set; }
		/// <summary>
		/// Holds value list item names, matched exactly against item names in
		/// RefreshClassificationLabels.
		/// </summary>
		private HashSet<string> excludedClasses = new HashSet<string>();
		/// <summary>
		/// Resolved from the application context on each access rather than cached.
		/// </summary>
		private MFilesAPI.Vault Vault { get { return this.application.ApplicationContext.PermanentVault; } }
		private readonly Application application;
		// Cancellation support of this application
		private CancellationTokenSource CancelTokenSource { get; }
		/// <summary>
		/// Nullable .Value throws InvalidOperationException when the configuration has no
		/// PropertyDefId.
		/// </summary>
		private int ClassPropertyDefId => classifyConfiguration.PropertyDefId.Value;
		/// <summary>
		/// The first await builds the client through InitializeClassifierServiceAsync; later awaits
		/// share that same initialization task.
		/// </summary>
		private readonly AsyncLazy<ITrainableClassifierService> classifierServiceLazy;

		private readonly Task healthCheckTask;
		private readonly int healthCheckIntervalMs = 10000; // as often as the dashboards refresh
		private readonly Random rnd = new Random();
		/// <summary>
		/// Remains null unless the constructor finds a model status with a training start time.
		/// </summary>
		private readonly Task trainingStatusTask;
		private readonly int trainingStatusIntervalMs = 10000;
		private readonly int waitAfterCancellationTimeoutMs;
		private readonly AnalyticsService analyticsService;
		private readonly ILogger logger;

		// The same supported extensions as the HTTPS trainer.
		private HashSet<string> extensionsSupported = new HashSet<string>
		{
			"doc","docx","odt","txt","htm","html","xml","pdf","ppt","pptx","xps","rtf","wps","xlsm","xlsx","csv","xltx","xltm"
		};
		/// <summary>
		/// Makes repeated Dispose calls do nothing.
		/// </summary>
		private bool disposed;

		// Constructor
		public AutoTrainer(string instanceId, ClassifierMultiIndexerConfiguration configuration, Application application, ClassifierIndexerServiceDashboardData dashboardData)
		{
			// The logger is created per instance id, so output from several trainers can be told
			// apart.
			this.logger = InstanceLoggerFactory.CreateLogger<AutoTrainer>(instanceId);
			this.Id = instanceId;
			this.application = application;
			this.classifyConfiguration = configuration;
			this.DashboardData = dashboardData;
			this.FMeasureThreshold = configuration.FMeasure;

			// This source is cancelled when the application's StopToken fires or when CancelTasks
			// or Dispose calls Cancel. Both loops and the training code check its token.
			CancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(application.StopToken);

			// The retrain interval in days becomes hours here; for example, 7 days gives
			// FullReindexIntervalInHours 168.
			this.Configuration = new ObjectIndexerConfiguration
			{
				// Current settings: index unmanaged files from all versions except the folder objects (which do not have a file)
				IndexDocumentVault = true,
				ObjectTypeFilter = new List<int>() { (int)(MFBuiltInObjectType.MFBuiltInObjectTypeDocument) },
				RequiredFileExtensions = extensionsSupported.ToList(),
				IndexObjectsWithNoFiles = false,
				IndexUnmanagedObjects = true,
				IndexManagedObjects = true,
				ReindexAfterObjectDestroyed = false,
				IndexAllVersions = false,
				IndexFolderObjects = false,
				QuickReindexIntervalInHours = 0,
				FullReindexIntervalInHours = configuration.RetrainIntervalInDays * 24,
			};

			// Set up the classifier service lazily.
			this.classifierServiceLazy = new AsyncLazy<ITrainableClassifierService>(async () =>
			{
				return await this.InitializeClassifierServiceAsync(configuration);
			});

			// Initialize the list of excluded classes
			if (!string.IsNullOrEmpty(configuration.ClassesToBeExcluded))
			{
				// An input of "a;;b;" yields "a", "", "b" and "". The filter on the next line
				// drops the empty pieces, and names are not trimmed.
				string[] classes = configuration.ClassesToBeExcluded.Split(';');
				this.excludedClasses.UnionWith(classes.Where(x => x.Length > 0));
			}

			// Update dashboard content
			this.DashboardData.MinimumDocumentsPerClass = this.MinimumTrainingSamplesPerClass;

			// The health loop starts at once, so its first check is usually what triggers the lazy
			// creation of the classifier client.
			this.healthCheckTask = Task.Run(this.PeriodicHealthCheckAsync, CancelTokenSource.Token);

			// A true TrainingInProgress here means an earlier training never reached TrainAsync's
			// finally block. Clearing it and marking the run interrupted stops RequestTraining
			// from rejecting every later request.
			if (DashboardData.TrainingInProgress)
			{
				DashboardData.CurrentTrainStart = null;
				DashboardData.TrainingInProgress = false;
				DashboardData.TrainingInterrupted = true;
			}

			// The property pattern matches only when ModelStatus is non-null and TrainingStarted
			// has a value. In that case polling of the remote status resumes.
			if (DashboardData.ModelStatus is { TrainingStarted: { } })
			{
				this.trainingStatusTask = Task.Run(this.PeriodicUpdateModelStatusAsync, CancelTokenSource.Token);
			}

			analyticsService = new AnalyticsService(instanceId, application.ApplicationContext);
		}

		// Internal methods:

		private async Task<ITrainableClassifierService> InitializeClassifierServiceAsync(ClassifierMultiIndexerConfiguration configuration)
		{
			// The client is created with the vault GUID, the application's client credentials, the
			// configured API key and port, and version headers sent with requests.
			var result = new ClassifierGrpcClient(configuration.Endpoint, this.Vault.GetGUID(), Application.clientId, Application.clientSecret, configuration.ApiKey, new Dictionary<string, string>()
			{
				["MF-Server-Version"] = Application.ServerVersion,
				["MF-Vault-App-Version"] = Application.VaultAppVersion
			}, configuration.Port);

			// With no logger the using statement holds null, which C# allows. The context is
			// disposed as soon as the labels are loaded.
			using (var loggingContext = logger?.BeginLoggingContext($"[{nameof(InitializeClassifierServiceAsync)}]"))
			{
				// Loads labels while the client is being created; RequestTraining loads them again
				// before each training.
				RefreshClassificationLabels(loggingContext);
			}

			// Check that the communication works.
			var networkTestResult = await result.NetworkCheckAsync(CancelTokenSource.Token);
			DisplayNetworkErrors(networkTestResult);

			return result;
		}

		/// <summary>
		/// Awaiting the check together with the delay makes each cycle last at least 10 s. If a
		/// check takes 12 s, that cycle takes 12 s. On cancellation the delay throws, which ends
		/// the loop.
		/// </summary>
		private async Task PeriodicHealthCheckAsync()
		{
			while (this.CancelTokenSource != null && !this.CancelTokenSource.Token.IsCancellationRequested)
			{
				await Task.WhenAll(this.HealthCheckAsync(), Task.Delay(this.healthCheckIntervalMs, this.CancelTokenSource.Token));
			}
		}

		private async Task HealthCheckAsync()
		{
			try
			{
				// The first await gets the client from the lazy initializer and the second awaits
				// the health call itself.
				var (healthy, message) = await(await this.classifierServiceLazy).HealthCheckAsync(CancelTokenSource.Token);
				if (!healthy)
				{
					// The service's detail message goes only to the log; the dashboard shows the
					// generic text.
					const string error = "We couldn't connect to the classification service. Please review your configuration. ";
					this.DashboardData.ErrorMessage = error;
					this.logger?.Error($"{error}{message}");
				}
				else
				{
					// An empty string clears an error left by an earlier failed check.
					this.DashboardData.ErrorMessage = "";
				}
			}
			catch (Exception ex)
			{
				// This path also covers a failure to create the client, because awaiting the lazy
				// initializer rethrows its exception.
				this.logger?.Error(ex, $"Health-check request threw an exception");

				const string error = "We couldn't connect to the classification service. Please review your configuration.";
				this.DashboardData.ErrorMessage = error;
			}
		}
		public virtual void RequestTraining(IOperationContext operationContext)
		{
			// If training is in progress, then we should reject the request to retrain the model.
			if (this.DashboardData.TrainingInProgress)
			{
				// Requests made during a training are dropped, not queued.
				return;
			}
			// A first-ever training, which has no LastTrained, is reported as Manual; any later
			// one is reported as Auto.
			var isAuto = DashboardData.LastTrained.HasValue;


			// Check if it is fine to train the model.
			using (var loggingContext = logger?.BeginLoggingContext($"[{nameof(RequestTraining)}]"))
			{
				if (DashboardData.LastTrained.HasValue)
				{
					// Example: if LastTrained is 1 March 10:00 and the interval is 7 days,
					// requests before 8 March 10:00 return here. With an interval of 0, training
					// is always allowed.
					if (DateTime.Now.CompareTo(DashboardData.LastTrained.Value.AddDays(classifyConfiguration.RetrainIntervalInDays)) < 0)
					{
						// Training was already done on this day, no reason to retrain.
						return;
					}
				}
				// Rebuilding the labels before each run picks up items added to or removed from
				// the value list since the last run.
				RefreshClassificationLabels(loggingContext);
				analyticsService.CreateEvent(AnalyticsEvents.TrainingInitiated)
					.WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId?.ToString() ?? "")
					.WithProperty(AnalyticsProperties.TriggerType,isAuto ? "Auto":"Manual" )
					.Send();
				// The task is discarded, not awaited. TrainAsync catches all exceptions itself and
				// clears the in-progress flag in its finally block.
				_ = TrainAsync(loggingContext);

				loggingContext?.Info($"Started the periodical training task.");
			}
		}

		/// <summary>
		/// The batch of objects is ignored; any indexing call only asks for training, and
		/// RequestTraining applies the interval gate.
		/// </summary>
		public virtual void IndexObjects(IOperationContext operationContext, ObjectVersionAndPropertiesOfMultipleObjects objectsToIndex)
		{
			RequestTraining(operationContext);
		}

		public virtual void IndexDestroyedObjects(IOperationContext operationContext, ObjIDs objectIds)
		{
		}

		public void CancelTasks()
		{
			// Do not attempt to set the task as aborted here; the state will change automatically when/if the task ends.
			// If we queried the state here, we could also find an incorrect state.

			if (this.DashboardData.TrainingInProgress)
			{
				this.logger?.Info($"Signaled cancel to the ongoing training task.");
			}

			// Cancels the shared token. The loops stop at their next delay or check, and a running
			// training stops at its next ThrowIfCancellationRequested.
			this.CancelTokenSource.Cancel();

			// Only the two loop tasks are tracked; the fire-and-forget training task is not
			// awaited here.
			var waitFor = new List<Task>();
			if (this.healthCheckTask != null)
			{
				waitFor.Add(this.healthCheckTask);
			}

			if (this.trainingStatusTask != null)
			{
				waitFor.Add(this.trainingStatusTask);
			}

			try
			{
				// WaitAll returns false on timeout rather than throwing. It throws an
				// AggregateException when a waited task was cancelled or faulted.
				Task.WaitAll(waitFor.ToArray(), this.waitAfterCancellationTimeoutMs);
			}
			catch (Exception e)
			{
				// InnerException is the first wrapped exception. Cancellation is the expected
				// outcome here, so it is not logged.
				if (!(e.InnerException is OperationCanceledException))
				{
					this.logger?.Error(e, $"An exception occurred while attempting to cancel tasks");
				}
			}
		}

		private void RefreshClassificationLabels(ILoggingContext parentLoggingContext)
		{
			// Reset the list of trained class labels.
			this.periodicallyTrainedClassLabels = new List<ClassificationLabel>();

			using (var loggingContext = this.logger?.BeginLoggingContext(parentLoggingContext, $"[{nameof(RefreshClassificationLabels)}]"))
			{
				// Fetch the list of specific class objects to train for, as configured.
				var classPropertyDef = VaultOperationsApiExecuter.Execute(() => Vault.PropertyDefOperations.GetPropertyDef(ClassPropertyDefId), loggingContext, CancelTokenSource.Token);
				// This value list's items become the labels.
				int classValueListId = classPropertyDef.ValueList;

				/* Do not train for deleted objects, and only train for objects with at least one file. */
				var searchConditions = Utilities.GetClassifiableObjectsConditions();

				// If the user has specified a static filter for Value List from Class PropertyDef, it's used also when training.
				if (classPropertyDef.StaticFilter != null)
				{
					var staticFilter = classPropertyDef.StaticFilter;
					foreach (SearchCondition condition in staticFilter)
					{
						// Index -1 appends the condition, so the property's static filter narrows
						// the item search in addition to the shared conditions.
						searchConditions.Add(-1, condition);
					}
				}

				// Items are read in batches of 1000, and at most 2000 are retrieved; items beyond
				// that are never trained.
				foreach (var itemVersion in Utilities.GetValueListItemsInBatchingManner(Vault, classValueListId, batchSize: 1000, maxNumberOfItemsToRetrieve: 2000,
																					   parentLoggingContext, searchConditions: searchConditions, CancelTokenSource.Token))
				{
					// Skips items whose name is in the exclusion set and items marked deleted.
					if (!excludedClasses.Contains(itemVersion.Name) && !itemVersion.Deleted)
					{
						var label = new ClassificationLabel { ValueListId = classValueListId, ValueListItemId = itemVersion.ID, Label = itemVersion.Name };
						this.periodicallyTrainedClassLabels.Add(label);
						loggingContext?.Info($"Will train Class: {label}");
					}
				}
			}
		}

		/// <summary>
		/// The serialized form travels with each sample as its label.
		/// UpdateTrainingTimingsAndSetModelStatus deserializes the labels the service returns.
		/// </summary>
		private string GetSerializedLabelName(ClassificationLabel label)
		{
			return ClassificationLabelSerializer.Serialize(label);
		}

		/// <summary>
		/// Matches objects whose class property equals this label's value list item id.
		/// </summary>
		private SearchCondition GetSearchConditionForClass(ClassificationLabel classLabel)
		{
			var condition = new SearchConditionClass() {
				ConditionType = MFConditionType.MFConditionTypeEqual
			};

			condition.Expression.SetPropertyValueExpression(ClassPropertyDefId, MFParentChildBehavior.MFParentChildBehaviorNone, null);
			condition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, classLabel.ValueListItemId);

			return condition;
		}

		private string GetNvsNamespace()
		{
			return typeof(PropertyBasedAutoTrainer).ToString();
		}

		private async Task TrainAsync(ILoggingContext parentLoggingContext)
		{
			using (var loggingContext = logger?.BeginLoggingContext(parentLoggingContext, $"[{nameof(TrainAsync)}]"))
			{
				try
				{
					// Flag that the training is in progress, but do not set LastTrained attribute.
					this.DashboardData.TrainingInProgress = true;
					// Clearing the interrupted flag at start means a successful run hides the
					// interruption set by the constructor or by an earlier failure.
					this.DashboardData.TrainingInterrupted = false;
					this.DashboardData.CurrentTrainStart = DateTime.Now;
					loggingContext?.Info($"Training started (started timing).");

					// May create the client if no health check has done so yet.
					var classifierService = await classifierServiceLazy;

					var language = "en-US";
					var stopwatch = Stopwatch.StartNew();
					 uint classesWithFiles;

					// Building the set runs synchronous vault searches on the current thread
					// before the first real await of the upload.
					var candidates = CreateTrainingSet(parentLoggingContext, out classesWithFiles);

					CancelTokenSource.Token.ThrowIfCancellationRequested();

					// Fewer than two labels with samples cannot form a classifier. This path still
					// records LastTrained through UpdateTrainingTimingsAndSetModelStatus, so the
					// next attempt waits a full retrain interval.
					if (classesWithFiles < 2)
					{
						DashboardData.ModelStatus = new DashboardModelStatus { LocalStatus = LocalStatusType.NotEnoughClasses};
						UpdateTrainingTimingsAndSetModelStatus(
							DashboardData.ModelStatus,
							stopwatch.ElapsedMilliseconds,
							loggingContext);
						analyticsService.CreateEvent(AnalyticsEvents.TrainingNotEnough)
							.WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId?.ToString() ?? "")
							.WithProperty(AnalyticsProperties.CommunicationProtocol, AIAnalyticsProperties.CommunicationProtocols.Grpc)
							.WithDuration(stopwatch.ElapsedMilliseconds)
							.Send();
						string message = $"M-Files Smart Classifier was not able to train for any classes. Ensure that there are at least two classes with a minimum of {MinimumTrainingSamplesPerClass} documents in each class. Only documents that contain text can be used for training/classification.";
						loggingContext?.Warn($"{message}");
						return;
					}

					loggingContext?.Info($"Sending Samples to M-Files Classifier Service.");

					TimeSpan preprocessingTime = TimeSpan.Zero;

					try
					{
						string property = classifyConfiguration.DisplayName;
						// Setting TrainingStarted is what lets a later constructor resume status
						// polling if the process stops mid-training.
						DashboardData.ModelStatus=new DashboardModelStatus {TrainingStarted=DateTime.Now,LocalStatus = LocalStatusType.Training,WasDeployed=false} ;
						// Progress<T> runs the callback on the context captured at creation, or on
						// the thread pool if there is none, so server updates are logged
						// asynchronously.
						var progress = new Progress<TrainReply>(serverUpdates => { loggingContext?.Info($"{serverUpdates.TrainStatus}: {serverUpdates.MessageText}"); });

						// Marks the end of training-set preparation. Everything after this point
						// counts as processing time.
						preprocessingTime = stopwatch.Elapsed;
						// DownloadFileSample is a lazy iterator, so text extraction happens while
						// TrainBatchAsync enumerates it. Its time therefore falls in
						// timeSpentProcessingMs, not in preprocessingTime.
						var modelStatus = await classifierService.TrainBatchAsync(language, property, FMeasureThreshold, DownloadFileSample(candidates,  loggingContext), this.CancelTokenSource.Token, progress);
						double timeSpentProcessingMs = (stopwatch.Elapsed - preprocessingTime).TotalMilliseconds;

						var requestEvent = analyticsService.CreateEvent(AnalyticsEvents.TrainingRequest)
										.WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId?.ToString() ?? "")
										.WithProperty(AnalyticsProperties.CommunicationProtocol, AIAnalyticsProperties.CommunicationProtocols.Grpc)
										.WithMetric(AnalyticsMetrics.PreprocessingTime, preprocessingTime.TotalMilliseconds)
										.WithMetric(AnalyticsMetrics.NumberOfFiles, candidates.Count);
						// Adds one metric per label with its candidate count. For example, labels
						// with 3 and 2 candidates give two metrics named
						// NumberOfFiles-listId-itemId. Candidates skipped during download are
						// still counted.
						candidates.GroupBy(candidate => candidate.Item2).ToList().ForEach(g =>
						{
							requestEvent.WithMetric(AnalyticsMetrics.NumberOfFiles + "-" + g.Key.ValueListId.ToString() + "-" + g.Key.ValueListItemId.ToString(), g.Count());
						});
						requestEvent.Send();

						// A null reply from the service is shown on the dashboard as Failed.
						var modelStatusForUi = modelStatus == null ? new DashboardModelStatus(LocalStatusType.Failed) : new DashboardModelStatus(modelStatus);
						UpdateTrainingTimingsAndSetModelStatus(
							modelStatusForUi,
							stopwatch.ElapsedMilliseconds,
							loggingContext);

						if (modelStatus != null)
						{
							// A model that is not deployed still updated LastTrained above, so no
							// retry happens until the interval has passed.
							if (!modelStatus.WasDeployed)
							{
								string message = $"The trained model was considered not good enough. Next training attempt will wait until next training period.";
								loggingContext?.Info($"{message}");
								analyticsService.CreateEvent(AnalyticsEvents.TrainingFailure)
													.WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId?.ToString() ?? "")
													.WithProperty(AnalyticsProperties.CommunicationProtocol, AIAnalyticsProperties.CommunicationProtocols.Grpc)
													.WithDuration(timeSpentProcessingMs)
													.Send();
							}
							else
							{
								// The interactive service cache is cleared only when a new model
								// was deployed.
								this.application.ClearInteractiveServiceCache();
								loggingContext?.Info($"Training complete.");
								analyticsService.CreateEvent(AnalyticsEvents.TrainingSuccess)
													.WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId?.ToString() ?? "")
													.WithProperty(AnalyticsProperties.CommunicationProtocol, AIAnalyticsProperties.CommunicationProtocols.Grpc)
													.WithMetric(AnalyticsMetrics.NumberOfClasses, modelStatus.Classes?.Count ?? 0)
													.WithMetric(AnalyticsMetrics.TrainingDuration, modelStatus.TrainingDurationMs)
													.WithMetric(AnalyticsMetrics.FMeasure, modelStatus.FMeasure)
													.WithMetric(AnalyticsMetrics.Recall, modelStatus.Recall)
													.WithMetric(AnalyticsMetrics.Precision, modelStatus.Precision)
													.WithMetric(AnalyticsMetrics.TrueNegatives, modelStatus.TrueNegatives)
													.WithMetric(AnalyticsMetrics.TruePositives, modelStatus.TruePositives)
													.WithMetric(AnalyticsMetrics.FalseNegatives, modelStatus.FalseNegatives)
													.WithMetric(AnalyticsMetrics.FalsePositives, modelStatus.FalsePositives)
													.WithDuration(timeSpentProcessingMs)
													.Send();
							}
						}
						else
						{
							loggingContext?.Error($"Training failed.");
							analyticsService.CreateEvent(AnalyticsEvents.TrainingFailure)
												.WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId?.ToString() ?? "")
												.WithProperty(AnalyticsProperties.CommunicationProtocol, AIAnalyticsProperties.CommunicationProtocols.Grpc)
												.WithDuration(timeSpentProcessingMs)
												.Send();
						}
					}
					catch (Exception e)
					{
						// Unwraps an AggregateException to report its innermost cause as the
						// failure reason.
						if (e is AggregateException)
						{
							e = e.GetBaseException();
						}

						// This path does not call SetLastTrainingTimings, so LastTrained keeps its
						// earlier value and the interval gate treats the next request as before.
						this.DashboardData.TrainingInterrupted = true;
						this.DashboardData.ModelStatus = new DashboardModelStatus(LocalStatusType.Failed);
						loggingContext?.Error(e, $"Training failed");
						analyticsService.CreateEvent(AnalyticsEvents.TrainingFailure)
											.WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId?.ToString() ?? "")
											.WithProperty(AnalyticsProperties.CommunicationProtocol, AIAnalyticsProperties.CommunicationProtocols.Grpc)
											.WithProperty(AnalyticsProperties.FailureReason, e.Message)
											.WithDuration((stopwatch.Elapsed - preprocessingTime).TotalMilliseconds)
											.Send();
					}

					stopwatch.Stop();
					// Seconds come from milliseconds divided by 1000; for example, 12345 ms prints
					// as 12.345.
					var msg = string.Format($"Finished the whole training process successfully after "
						+ Convert.ToString(1.0 * stopwatch.ElapsedMilliseconds / 1000) + " seconds (stopped timing).");
					loggingContext?.Info($"{msg}");
				}
				catch (Exception e)
				{
					// Cancellations thrown by ThrowIfCancellationRequested and failures from
					// CreateTrainingSet end up here.
					loggingContext?.Error(e, $"Training thread {Thread.CurrentThread.ManagedThreadId} aborted");
				}
				finally
				{
					// Runs on every exit, including the early return for too few labels, so a new
					// request is never blocked by a stale flag.
					this.DashboardData.CurrentTrainStart = null;
					this.DashboardData.TrainingInProgress = false;
				}
			}
		}

		/// <summary>
		/// Deletes the models stored under the property's display name. Errors, including client
		/// creation failures, are logged and not rethrown.
		/// </summary>
		public async Task DeleteModelAsync()
		{
			string property = classifyConfiguration.DisplayName;
			try
			{
				var classifierService = await classifierServiceLazy;
				await classifierService.DeleteModelsAsync(property, this.CancelTokenSource.Token);
			}
			catch (Exception e)
			{
				this.logger?.Error(e, $"Delete request for ${property} threw an exception");
			}
		}

		private List<Tuple<RemoteRef<ObjectVersion>, ClassificationLabel>> CreateTrainingSet(ILoggingContext parentLoggingContext, out uint classesWithFiles)
		{
			using (var loggingContext = logger?.BeginLoggingContext(parentLoggingContext, $"[{nameof(this.CreateTrainingSet)}]"))
			{
				loggingContext?.Info($"Creating training set.");

				// Counts labels that contributed at least one sample. TrainAsync requires at least
				// 2.
				classesWithFiles = 0;
				var trainingSet = new List<Tuple<RemoteRef<ObjectVersion>, ClassificationLabel>>();

				foreach (var trainedClassLabel in this.periodicallyTrainedClassLabels)
				{
					if (this.CancelTokenSource == null)
					{
						break;
					}
					this.CancelTokenSource.Token.ThrowIfCancellationRequested();

					// Counts every undeleted object of the label's class, with or without a file.
					var numberOfObjectsInClass = GetNumberOfObjectsInClass(trainedClassLabel, loggingContext);
					if (numberOfObjectsInClass == 0)
					{
						loggingContext?.Info($"There are no suitable objects for classification in this class: {trainedClassLabel}");
						continue;
					}
					// Counts only objects that match the shared classifiable conditions.
					var numberOfClassifiableObjectsInClass = GetNumberOfClassifiableObjectsInClass(trainedClassLabel, loggingContext);

					// Example: 100 objects with 40 classifiable gives 40 ≥ 23, but 0.4 < 0.5, so
					// the label is skipped.
					if (!CanBeClassified(trainedClassLabel, numberOfObjectsInClass, numberOfClassifiableObjectsInClass, loggingContext))
					{
						continue;
					}

					// Today at midnight minus twelve months. The recent pass takes documents whose
					// status changed after it, and the older pass takes those up to and including
					// it.
					var maximumdate = DateTime.Today.AddMonths(-12);
					var objectVersionsInClass = new List<ObjectVersion>();
					objectVersionsInClass.AddRange(this.CollectVaultFiles(trainedClassLabel, minimumDateTime: maximumdate, maximumDateTime: null, requestedNumberOfSamplesToDownload: this.TargetTrainingSamplesPerClass, loggingContext, out var totalProcessed, out var totalSuitable));
					loggingContext?.Info($"Found {totalSuitable} recent sample documents (from the past year); the rest are older.");

					// Example: with a target of 112 and 80 suitable recent files, 32 are requested
					// from the older window.
					int numberOfMissingTrainingSamples = (int)this.TargetTrainingSamplesPerClass - (int)totalSuitable;

					if (numberOfMissingTrainingSamples > 0)
					{
						this.CancelTokenSource.Token.ThrowIfCancellationRequested();
						objectVersionsInClass.AddRange(this.CollectVaultFiles(trainedClassLabel, minimumDateTime: null, maximumDateTime: maximumdate, (uint)numberOfMissingTrainingSamples, loggingContext, out var totalOldProcessed, out var totalOldSuitable));

						/* If the number of processed files for older documents was > 0, then
						   we can be certain that there were not enough recent documents. */
						if (!CanBeClassified(trainedClassLabel, totalProcessed + totalOldProcessed, totalSuitable + totalOldSuitable, loggingContext))
						{
							objectVersionsInClass.Clear();
						}
					}

					if (objectVersionsInClass.Count > 0)
					{
						classesWithFiles++;
					}

					foreach (var objectVersion in objectVersionsInClass)
					{
						// Each version is wrapped in a RemoteRef, which DownloadFileSample
						// releases after reading its text.
						trainingSet.Add(new Tuple<RemoteRef<ObjectVersion>, ClassificationLabel>(new RemoteRef<ObjectVersion>(objectVersion), trainedClassLabel));
					}
				}

				return trainingSet;
			}
		}

		private uint GetNumberOfObjectsInClass(ClassificationLabel classLabel, ILoggingContext parentLoggingContext)
		{
			// Query for the objects in the class
			var cond = new SearchConditionsClass();
			cond.Add(-1, this.GetSearchConditionForClass(classLabel));

			// The condition should be set as combined, (Deleted == FALSE)
			var deletedCondition = new SearchCondition
			{
				ConditionType = MFConditionType.MFConditionTypeEqual
			};
			// Restricts the count to objects whose deleted status is false.
			deletedCondition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted, null);
			deletedCondition.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
			cond.Add(-1, deletedCondition);

			this.CancelTokenSource.Token.ThrowIfCancellationRequested();
			var countUndeletedInClassLabel = VaultOperationsApiExecuter.Execute(() => Vault.ObjectSearchOperations.GetObjectCountInSearch(cond, MFSearchFlags.MFSearchFlagDisableRelevancyRanking), parentLoggingContext, CancelTokenSource.Token);

			// A zero or negative count maps to 0, so the cast to uint cannot wrap.
			if (countUndeletedInClassLabel <= 0)
			{
				return 0;
			}

			return (uint)countUndeletedInClassLabel;
		}

		private uint GetNumberOfClassifiableObjectsInClass(ClassificationLabel classLabel, ILoggingContext parentLoggingContext)
		{
			// Query for the objects in class, which are visible, not deleted and have a document file
			var searchConditions = Utilities.GetClassifiableObjectsConditions();
			searchConditions.Add(-1, this.GetSearchConditionForClass(classLabel));

			this.CancelTokenSource.Token.ThrowIfCancellationRequested();
			var count = VaultOperationsApiExecuter.Execute(() => Vault.ObjectSearchOperations.GetObjectCountInSearch(searchConditions, MFSearchFlags.MFSearchFlagDisableRelevancyRanking), parentLoggingContext, CancelTokenSource.Token);

			if (count <= 0)
			{
				return 0;
			}

			return (uint)count;
		}

		/// <summary>
		/// When classCount is 0 the ratio is NaN or infinity and never falls below the minimum
		/// portion, so only the minimum-count test can reject. The first call in CreateTrainingSet
		/// rules out a zero count beforehand.
		/// </summary>
		private bool CanBeClassified(ClassificationLabel classLabel, uint classCount, uint classifiableCount, ILoggingContext parentLoggingContext)
		{
			double classifiablesPortionOfAll = classifiableCount / (double)classCount;
			if (classifiableCount < MinimumTrainingSamplesPerClass || classifiablesPortionOfAll < MinimumClassifiableObjectsPortion)
			{
				var message = $"Not enough classifiable objects in this class: {classLabel.ToString()} ({classifiableCount}/{classCount})";
				parentLoggingContext?.Warn($"{message}");
				return false;
			}
			return true;
		}

		private List<ObjectVersion> CollectVaultFiles(ClassificationLabel classLabel, DateTime? minimumDateTime, DateTime? maximumDateTime, uint requestedNumberOfSamplesToDownload, ILoggingContext parentLoggingContext, out uint numberProcessed, out uint numberOfSuitableFiles)
		{
			var objectVersions = new List<ObjectVersion>();
			numberOfSuitableFiles = 0;
			numberProcessed = 0;

			// Conditions of the search
			var searchConditions = Utilities.GetClassifiableObjectsConditions();
			searchConditions.Add(-1, this.GetSearchConditionForClass(classLabel));

			// Add minimum and maximum date condition, if specified.
			if (minimumDateTime.HasValue)
			{
				// Keeps documents whose status changed strictly after the minimum date.
				var dateCondition = new SearchConditionClass
				{
					ConditionType = MFConditionType.MFConditionTypeGreaterThan
				};
				dateCondition.Expression.DataPropertyValuePropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStatusChanged;
				dateCondition.TypedValue.SetValue(MFDataType.MFDatatypeTimestamp, minimumDateTime);
				searchConditions.Add(-1, dateCondition);
			}

			if (maximumDateTime.HasValue)
			{
				// Keeps documents whose status changed at or before the maximum date, so the two
				// windows never overlap.
				var dateCondition = new SearchConditionClass
				{
					ConditionType = MFConditionType.MFConditionTypeLessThanOrEqual
				};
				dateCondition.Expression.DataPropertyValuePropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStatusChanged;
				dateCondition.TypedValue.SetValue(MFDataType.MFDatatypeTimestamp, maximumDateTime);
				searchConditions.Add(-1, dateCondition);
			}

			MFSearchFlags searchFlags = MFSearchFlags.MFSearchFlagDisableRelevancyRanking;

			// Do a search for the objects with the given class.
			this.CancelTokenSource.Token.ThrowIfCancellationRequested();
			// The search is capped at ten times the requested count; for example, 112 requested
			// gives at most 1120 results with a 60 s timeout. Sampling is therefore random within
			// that cap, not across the whole class.
			ObjectSearchResults searchResults = VaultOperationsApiExecuter.Execute(() => Vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(searchConditions, searchFlags, true, (int)requestedNumberOfSamplesToDownload * 10, 60), parentLoggingContext, CancelTokenSource.Token);

			// The result collection is indexed from 1, so the indices run from 1 to Count.
			IList<int> searchIndices = Enumerable.Range(1, searchResults.Count).ToList();
			// Shuffling the indices rather than the results gives a random visiting order without
			// copying the collection.
			this.Shuffle(searchIndices);

			foreach (var underlyingIndex in searchIndices)
			{
				numberProcessed++;
				this.CancelTokenSource.Token.ThrowIfCancellationRequested();
				// Get the object version, and the file contents.
				var objectSearchItem = searchResults[underlyingIndex];
				var objectVersion = searchResults[underlyingIndex];
				// Takes the first file of the version; the collection is 1-based.
				var file = objectVersion.Files[1];

				var filenameInFileSystem =
					objectSearchItem.GetNameForFileSystem(false);

				using var singleObjectVersionContext = logger?.BeginLoggingContext($"[{filenameInFileSystem}]");
				// Example: ".pdf" becomes "pdf". A name with no extension gives "", and a bare "."
				// stays ".", so both fail the supported check.
				var fileExtensionInfo = Path.GetExtension(filenameInFileSystem);
				if (fileExtensionInfo.Length > 1)
					fileExtensionInfo = fileExtensionInfo.Substring(1);

				if (!extensionsSupported.Contains(fileExtensionInfo))
				{
					singleObjectVersionContext?.Info($"Ignoring file \"{filenameInFileSystem}\" due to unsupported file extension.");
					continue;
				}

				// numberProcessed counts every item visited, while this counter counts only
				// supported extensions; CreateTrainingSet compares the two.
				numberOfSuitableFiles++;

				objectVersions.Add(objectVersion);
				// Stops once enough files are collected, so the remaining shuffled results are
				// neither examined nor counted as processed.
				if (numberOfSuitableFiles >= requestedNumberOfSamplesToDownload)
				{
					singleObjectVersionContext?.Info($"Stopping collection of files as we hit the sample limit.");
					break;
				}

			}

			return objectVersions;
		}

		private IEnumerable<TrainRequest.Types.FileSample> DownloadFileSample(List<Tuple<RemoteRef<ObjectVersion>, ClassificationLabel>> candidates, ILoggingContext parentLoggingContext)
		{
			// The host capability is read once per enumeration and decides which text API every
			// file uses.
			var supportsSilentTextRetrieval = this.application.ApplicationContext.ServerAccess.Capabilities.IntelligenceServices.HostSupportsSilentObjectTextRetrieval;

			foreach (var candidate in candidates)
			{
				if (this.CancelTokenSource == null)
				{
					break;
				}

				var objectVersion = candidate.Item1.Target;
				var file = objectVersion.Files[1];
				// Unlike CollectVaultFiles, the extension kept here includes the leading dot, for
				// example ".pdf".
				var filenameInFileSystem = objectVersion.GetNameForFileSystem(true);
				var fileExtensionInfo = Path.GetExtension(filenameInFileSystem);

				using var singleObjectVersionContext = logger?.BeginLoggingContext(parentLoggingContext, $"[{filenameInFileSystem}]");
				string contents;
				singleObjectVersionContext?.Info($"Getting contents of file \"{filenameInFileSystem}\"");

				try
				{
					if (supportsSilentTextRetrieval)
					{
						// Uses the host's intelligence-services text extraction when the host
						// reports support for silent retrieval.
						contents = this.application.ApplicationContext.ServerAccess.IntelligenceServices.GetTextContent(
							objectVersion.ObjVer.ObjID,
							file.FileVer,
							new ContentExtractionOptions
							{
								// The framework's extraction options have no logging, generation or thumbnail switches.
								// EnableLogging = false,
								// AllowOnDemandGeneration = true,
								// AllowQueueGeneration = false,
								// FallbackToThumbnail = false,
							}
						);
					}
					else
					{
						// Otherwise reads the file's text through the vault API, inside the
						// executor wrapper with cancellation.
						contents = VaultOperationsApiExecuter.Execute(() => Vault.ObjectFileOperations.GetTextContentForFile(objectVersion.ObjVer, file.FileVer), singleObjectVersionContext, this.CancelTokenSource.Token);
					}

					// Files that yield only whitespace carry no training text and are skipped.
					if (string.IsNullOrWhiteSpace(contents))
					{
						singleObjectVersionContext?.Info($"Ignoring file \"{filenameInFileSystem}\" due to empty contents.");
						continue;
					}
				}
				catch (OperationCanceledException)
				{
					singleObjectVersionContext?.Info($"Operation canceled by the requester.");
					// Rethrowing ends the enumeration, so the cancellation reaches TrainBatchAsync
					// and then TrainAsync's handler.
					throw;
				}
				catch (Exception e)
				{
					// Any other extraction error skips just this file, and training continues with
					// the rest.
					singleObjectVersionContext?.Error(e, $"Error in downloading the text for file");
					continue;
				}
				finally
				{
					// The finally block releases the remote reference on every path, including
					// continue and rethrow. The sample is yielded after the try block because C#
					// forbids yield return inside a try that has a catch clause.
					candidate.Item1.Release();
				}

				// The text is encoded as UTF-8 bytes, and the label uses the serialized form that
				// the service returns in its model status.
				yield return new TrainRequest.Types.FileSample
				{
					Filename = filenameInFileSystem,
					Extension = fileExtensionInfo,
					Contents = ByteString.CopyFromUtf8(contents),
					Label = this.GetSerializedLabelName(candidate.Item2)
				};
			}
		}

		private void SetLastTrainingTimings(long elapsedMillis, DateTime? trainingStartTime = null)
		{
			// Without a start time, LastTrained is now. RequestTraining measures the retrain
			// interval from this value.
			DashboardData.LastTrained = trainingStartTime ?? DateTime.Now;
			DashboardData.LastTrainedDuration = elapsedMillis;
		}

		private void Shuffle<T>(IList<T> list)
		{
			// Fisher-Yates shuffle: each step swaps position n with a random index in 0..n. For
			// three items, n=2 picks k from 0 to 2, then n=1 picks k from 0 to 1, so each of the
			// six orders is equally likely.
			int n = list.Count;
			while (n > 1)
			{
				n--;
				int k = this.rnd.Next(n + 1);
				T value = list[k];
				list[k] = list[n];
				list[n] = value;
			}
		}

		private void UpdateTrainingTimingsAndSetModelStatus(DashboardModelStatus status, long elapsedMillis, ILoggingContext parentLoggingText, DateTime? timestamp = null)
		{
			this.SetLastTrainingTimings(elapsedMillis, timestamp);
			// The status is assigned before its labels are rewritten. The same object is then
			// changed in place, so the dashboard already holds the readable labels when it is
			// assigned again below.
			DashboardData.ModelStatus = status;
			if (status != null)
			{
				status.Classes.ForEach(x =>
				{
					ClassificationLabel deserializedLabel;
					// Turns the service's serialized label back into the value list item's name,
					// using the vault to rehydrate it.
					bool deserializeSuccess = ClassificationLabelSerializer.TryDeserialize(x.ClassLabel, rehydrate: true,
															this.Vault,
															parentLoggingText,
															out deserializedLabel);
					// Do not modify on failure as other MF label formats may exist.
					x.ClassLabel = deserializeSuccess ? deserializedLabel.Label : x.ClassLabel;
				});
				DashboardData.ModelStatus = status;
			}
		}

		private async Task PeriodicUpdateModelStatusAsync()
		{
			// The loop ends once the stored status no longer has a TrainingStarted value, which
			// UpdateModelStatusAsync causes when the remote training finishes.
			while (this.CancelTokenSource != null && !this.CancelTokenSource.Token.IsCancellationRequested && DashboardData.ModelStatus.TrainingStarted.HasValue)
			{
				await Task.WhenAll(this.UpdateModelStatusAsync(), Task.Delay(this.trainingStatusIntervalMs, this.CancelTokenSource.Token));
			}
		}

		private async Task UpdateModelStatusAsync()
		{
			string property = this.classifyConfiguration.DisplayName;
			using (var loggingContext = this.logger?.BeginLoggingContext($"[{nameof(this.UpdateModelStatusAsync)}]"))
			{
				try
				{
					var classifierService = await this.classifierServiceLazy;

					// Read before the status is replaced on the next lines, because the new status
					// may lack a start time.
					var trainingStarted = DashboardData.ModelStatus.TrainingStarted.Value.ToLocalTime();

					var modelStatus = await classifierService.GetStatusAsync(this.Language, property, this.CancelTokenSource.Token);
					DashboardData.ModelStatus = new DashboardModelStatus(modelStatus);
					// A reply without TrainingStarted means the remote training finished. Example:
					// a start at 10:00 seen finished at 10:25 records 1,500,000 ms and sets
					// LastTrained to 10:00.
					if (!modelStatus.TrainingStarted.HasValue)
					{
						long elapsedMillis = (long)(DateTime.Now - trainingStarted).TotalMilliseconds;
						this.UpdateTrainingTimingsAndSetModelStatus(DashboardData.ModelStatus, elapsedMillis, loggingContext, trainingStarted);
					}
				}
				catch (Exception e)
				{
					this.logger?.Error(e, $"Status request for ${property} threw an exception");
				}
			}
		}

		private void DisplayNetworkErrors(NetworkTestResults result)
		{
			// When a system error is present, only that error is logged and the detailed check
			// lines are skipped.
			if (!string.IsNullOrEmpty(result.SystemError))
			{
				this.logger?.Error($"Classifier Health Status: {result.SystemError}");
				return;
			}

			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Classifier Health Status:");

			// Added the below check as a patch to avoid displaying an unharmful information message
			if (result.RequestStatus != "OK")
			{
				// A zero round-trip time omits the time suffix from the ping line.
				sb.AppendLine("Internet Ping: " + result.PingStatus + (result.PingRoundtripTime == 0 ? "" : $". Time: {result.PingRoundtripTime} ms."));
			}
			else
			{
				sb.AppendLine("Internet Ping: OK");
			}
			sb.AppendLine("M-Files Host Lookup: " + result.DnsStatus);
			sb.AppendLine("M-Files Test Response: " + result.RequestStatus);

			LogLevel consoleLevel = LogLevel.Info;
			// The comparison trims and ignores case. Example: all three OK with a 650 ms ping logs
			// at Warn; a 400 ms ping stays at Info.
			if (result.PingStatus.Trim().ToUpper() == "OK" && result.DnsStatus.Trim().ToUpper() == "OK" && result.RequestStatus.Trim().ToUpper() == "OK" && result.PingRoundtripTime > 500)
			{
				consoleLevel = LogLevel.Warn;
			}

			this.logger?.Log(consoleLevel, $"{sb}");
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Cancelling before disposing lets the loops and any training see the
					// cancellation.
					this.CancelTokenSource.Cancel();
					this.CancelTokenSource.Dispose();
					// The client is disposed only if it finished starting, so disposing never opens a
					// connection nor waits for a start-up the cancellation has stopped.
					if (this.classifierServiceLazy.IsValueCreated && this.classifierServiceLazy.Value.Status == TaskStatus.RanToCompletion)
					{
						(this.classifierServiceLazy.GetAwaiter().GetResult() as IDisposable)?.Dispose();
					}
				}

				// Set on both paths, so a second call does nothing even when disposing was false.
				disposed = true;
			}
		}

		public void Dispose()
		{
			// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
			Dispose(disposing: true);
			// Tells the garbage collector that this object needs no finalization.
			GC.SuppressFinalize(this);
		}
	}
}
