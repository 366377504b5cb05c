using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.DependencyCollector;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WorkerService;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Management;
using System.Reflection;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.ApplicationInsights.Extensibility.Implementation.Tracing;

namespace CyviRel.Analytics
{
    [ComVisible(true)]
    [Guid("3DAA9502-0AC9-5D07-BBF3-D7AEBB660B34")]
    public partial class Analytics : IAnalytics, IDisposable
    {
        private bool disposed;
        private TelemetryClientWrapper telemetryClientWrapper;
        private bool appInsConnectionEstablished;
        private string connectionString;
        private string productEdition;
        private string productVersion;
        private TelemetryChannelMode telemetryChannelModeToUse;
        private DebugLogMode debugLogMode;
        private bool enableDeveloperMode;
        private bool flushWhenLeaving;
        private readonly string vaultGuidPropertyString;
        private readonly string vaultUserIdPropertyString;
        private readonly string objectIdPropertyString;
        private readonly string activityIdPropertyString;
        private readonly string flushingConfigString;
        private readonly string windowsUserNameConfigString;
        private readonly string windowsUserDomainConfigString;
        private readonly string windowsUserNameAndDomainConfigString;
        private readonly string loginAccountUserNameConfigString;
        private readonly string loginAccountUserDomainConfigString;
        private readonly string valueMetricString;
        private readonly string productEditionString;
        private readonly string initializedEventProductConfigString;
        private readonly string durationMetricString;
        private readonly string loginAccountLicenseTypePropertyString;
        private string sessionId;
        private readonly IHasher hasher;
        private IDictionary<string, string> advancedConfigDictionary;
        private IDictionary<string, string> globalPropertiesDictionary;
        private IDictionary<string, string> UserSpecificInformation;

        /// <summary>
        /// Shared by every Analytics instance in the AppDomain. It is keyed by the
        /// global-properties hash, and ReferenceCount counts the Initialize calls that picked each
        /// wrapper.
        /// </summary>
        private static readonly Dictionary<string, TelemetryClientWrapper> telemetryClients = new Dictionary<string, TelemetryClientWrapper>();
        private static readonly int storedTelemetryClientsLimit = 50;

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string dllDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // args.Name is a full name such as "Name, Version=..."; the part before the first
            // comma names the file. A name with no comma makes Substring throw.
            string assemblyName = args.Name.Substring(0, args.Name.IndexOf(','));
            string dllPath = Path.Combine(dllDirectory, assemblyName + ".dll");

            // Check if the dll exists in the shared directory
            if (File.Exists(dllPath))
            {
                // A file beside this assembly takes precedence over the self-match check below.
                return Assembly.LoadFrom(dllPath);
            }

            if (Assembly.GetExecutingAssembly().FullName == args.Name)
            {
                return Assembly.GetExecutingAssembly();
            }

            return null; // Let the runtime try to resolve the assembly from other locations
        }

        public Analytics()
        {
            telemetryClientWrapper = null;
            appInsConnectionEstablished = false;
            connectionString = "UNKNOWN";
            productEdition = "UNKNOWN";
            productVersion = "UNKNOWN";
            flushWhenLeaving = true;
            telemetryChannelModeToUse = TelemetryChannelMode.ServerMode;
            debugLogMode = DebugLogMode.Off;
            enableDeveloperMode = false;

            // Hashing is done only for stuff recognized by this server plugin. Once through this integration, any properties given
            // by users are NOT TO BE HASHED by this serverside product API!
            hasher = new Hasher();

            // Strings relating to consumer specified user-level information, as opposed to product-level information
            // used to recognize and hash specific fields from these consumer specified dictionaries
            vaultUserIdPropertyString = "User";
            windowsUserNameConfigString = "WindowsUserName";
            windowsUserDomainConfigString = "WindowsUserDomain";
            windowsUserNameAndDomainConfigString = "WindowsUserNameAndDomain";
            loginAccountUserNameConfigString = "LoginAccountUserName";
            loginAccountUserDomainConfigString = "LoginAccountUserDomain";

            // This is the well known key used to if a generic item has been registered into global
            // dictionary as a shared item id to cross reference. The value may be a guid or something generic.
            // Done so that may cross reference values like web server sessions whenever the called has access
            // to the value being passed. 
            objectIdPropertyString = "ObjectID";
            loginAccountLicenseTypePropertyString = "LoginAccountLicenseType";
            flushingConfigString = "Flushing";

            // Strings which are additional telemetry properties specified by the server plugin product which do not require hashing
            vaultGuidPropertyString = "Vault";
            productEditionString = "Product";
            activityIdPropertyString = "Activity";
            initializedEventProductConfigString = "InitializedEventProduct";

            // Strings used for additional product-level metrics in management studio API extensions existing logging for analytics
            durationMetricString = "Duration";
            valueMetricString = "Value";

            // Each constructed instance adds one more subscription of the same static handler.
            // Dispose does not remove it.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        private void SetDebugLogging(IServiceCollection services)
        {
            // Logging into server application temp directory. Implicitly appdata path if server is run as application, systemprofile if it is a service.
            if (debugLogMode == DebugLogMode.LogToTempFile)
            {
                // Spaces are stripped, so an edition "A B" logs to "ABAnalyticsLog.txt" in the
                // temp directory.
                string logFileName = productEdition.Replace(" ", "") + "AnalyticsLog.txt";
                // Local development environment logging, stopgap measure for harder to use trace utils 
                services.AddSingleton<ITelemetryModule, FileDiagnosticsTelemetryModule>();
                services.ConfigureTelemetryModule<FileDiagnosticsTelemetryModule>((module, o) => { module.LogFilePath = Path.GetTempPath(); module.LogFileName = logFileName; module.Severity = "Verbose"; });
            }
        }

        private void ConfigureTelemetryClientServices(IServiceCollection services)
        {
            // Load up ApplicationInsights with connectionstring, instant shutoff of any adaptive sampling.
            var aiOptions = new ApplicationInsightsServiceOptions
            {
                ConnectionString = connectionString,
                EnableAdaptiveSampling = false
            };

            if (telemetryChannelModeToUse == TelemetryChannelMode.InMemory)
            {
                // This is registered before AddApplicationInsightsTelemetryWorkerService so the
                // library keeps this channel instead of adding its default one. The buffer holds
                // up to 500 items.
                services.AddSingleton<ITelemetryChannel>(new InMemoryChannel { MaxTelemetryBufferCapacity = 500 });
            }

            services.AddApplicationInsightsTelemetryWorkerService(aiOptions);

            // Disable unwanted automatic telemetry sources which have even been added with the earlier straight AddApplicationInsightsTelemetryWorkerService call
            // Dependency telemetry to avoid smaller static file calls to server taking up too much telemetry. 
            // PerformanceCollectorModule to avoid building up static performance counters, we would much rather prefer events for specific tasks.
            // QuickPulseTelemetryModule to avoid building up sessions and other information irrelevant to some background products. Also reduces network calls to application insight endpoints. 
            // AppServicesHeartbeatTelemetryModule to avoid building up heartbeat telemetry on long term experimental or production background services, with purpose to give real time logic for downed application notifications only within Azure/ApplicationInsights.
            // AzureInstanceMetadataTelemetryModule to avoid building up Azure resource information as telemetry in these cases where user would likely not reside on an Azure resource to mark it.

            if (services.FirstOrDefault(t => t.ImplementationType == typeof(DependencyTrackingTelemetryModule)) is { } depTrackingTelemetryModule)
            {
                // Removal has to follow AddApplicationInsightsTelemetryWorkerService, which is
                // what registers these modules. Only the first matching descriptor of each type is
                // removed.
                _ = services.Remove(depTrackingTelemetryModule);
            }
            if (services.FirstOrDefault(t => t.ImplementationType == typeof(Microsoft.ApplicationInsights.Extensibility.PerfCounterCollector.PerformanceCollectorModule)) is { } perfCounterCollectorModule)
            {
                _ = services.Remove(perfCounterCollectorModule);
            }

            if (services.FirstOrDefault(t => t.ImplementationType == typeof(Microsoft.ApplicationInsights.Extensibility.PerfCounterCollector.QuickPulse.QuickPulseTelemetryModule)) is { } quickPulseTelemetryModule)
            {
                _ = services.Remove(quickPulseTelemetryModule);
            }
            if (services.FirstOrDefault(t => t.ImplementationType == typeof(Microsoft.ApplicationInsights.WindowsServer.AppServicesHeartbeatTelemetryModule)) is { } hearbeatTelemetryModule)
            {
                _ = services.Remove(hearbeatTelemetryModule);
            }
            if (services.FirstOrDefault(t => t.ImplementationType == typeof(Microsoft.ApplicationInsights.WindowsServer.AzureInstanceMetadataTelemetryModule)) is { } azureMetadataTelemetryModule)
            {
                _ = services.Remove(azureMetadataTelemetryModule);
            }

            // Opting developer mode on will instantly send telemetry.
            // This option is not intended for long term applications!
            TelemetryConfiguration.Active.TelemetryChannel.DeveloperMode = enableDeveloperMode;
            SetDebugLogging(services);
        }

        private void InitializeTelemetryClient()
        {
            try
            {
                // Extract any non-standard config options which will still be sent if any other properties will be included
                if (advancedConfigDictionary.TryGetValue(flushingConfigString, out string flushLeaveConfig))
                {
                    // Only the exact, case-sensitive value "disable" turns flushing off. The key
                    // is removed whatever its value.
                    if (flushLeaveConfig == "disable")
                    {
                        this.flushWhenLeaving = false;
                    }
                    _ = advancedConfigDictionary.Remove(flushingConfigString);
                }

                // Set the session username based on the global properties provided (hashing has been done already by external program plugin)
                // This username is used whenever the degree of anonymity does not hinge on object identification only, as some products may be confidential at object level.
                if (globalPropertiesDictionary.TryGetValue(windowsUserNameAndDomainConfigString, out string winUserDomainIdValue))
                {
                    // Whichever key is used for User.Id is removed, so it is not copied again as a
                    // global property below.
                    telemetryClientWrapper.TelemetryClient.Context.User.Id = winUserDomainIdValue;
                    _ = globalPropertiesDictionary.Remove(windowsUserNameAndDomainConfigString);
                }
                else if (globalPropertiesDictionary.TryGetValue(windowsUserNameConfigString, out string winUserIdValue))
                {
                    telemetryClientWrapper.TelemetryClient.Context.User.Id = winUserIdValue;
                    _ = globalPropertiesDictionary.Remove(windowsUserNameConfigString);
                }

                // Set client version as application context
                telemetryClientWrapper.TelemetryClient.Context.Component.Version = productVersion;
                telemetryClientWrapper.TelemetryClient.Context.GlobalProperties[productEditionString] = productEdition;

                // Hashing the machine name when compiling telemetry is done such that for some cases useful installation-specific info is not lost.
                // Another reason to hash the machine name is to allow installation information to be seen, such as initial client version, to be seen such that if a certain client of a vault does not update, it can be seen there really is some variation there.
                telemetryClientWrapper.TelemetryClient.Context.Cloud.RoleInstance = hasher.GetMachineNameHashCodeString(Environment.MachineName);
                // Build internal context used for startup/shutdown events
                telemetryClientWrapper.TelemetryClient.Context.GetInternalContext().NodeName = telemetryClientWrapper.TelemetryClient.Context.Cloud.RoleInstance;

                // Track OS platform for root context independent of other event properties. 
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                {
                    // If the query returns no object, searchResult is null and the
                    // NullReferenceException lands in the catch below. The same happens if a
                    // property value is null.
                    ManagementObject searchResult = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                    string osCaption = searchResult.Properties["Caption"].Value.ToString();
                    string osVersion = searchResult.Properties["Version"].Value.ToString();
                    telemetryClientWrapper.TelemetryClient.Context.Device.OperatingSystem = osCaption + " " + osVersion;
                }

                // All items relating to the product will be put into global server context as all events are expected to be related to it.
                foreach (KeyValuePair<string, string> entry in globalPropertiesDictionary)
                {
                    // Any exception in an earlier step skips this copy, and the wrapper is still
                    // cached by Initialize without these global properties.
                    telemetryClientWrapper.TelemetryClient.Context.GlobalProperties[entry.Key] = entry.Value;
                }
            }
            catch (Exception ex)
            {
                _ = ex.Message;
                // Do nothing
            }
        }

        public void SetFlushWhenLeaving(bool flushWhenLeaving)
        {
            this.flushWhenLeaving = flushWhenLeaving;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (disposed)
            {
                return;
            }

            try
            {
                // Cleared first so that Track calls made during the flush below return early.
                appInsConnectionEstablished = false;
                // Flushing with task delay to allow flush time for log buffer
                if (isDisposing && flushWhenLeaving)
                {
                    if (telemetryClientWrapper?.TelemetryClient != null)
                    {
                        telemetryClientWrapper.TelemetryClient.Flush();
                        // Flush hands data to the channel, and the fixed 5000 ms wait blocks the
                        // caller to give the buffer time to send. This is skipped on the
                        // finalizer thread when Dispose(false) runs.
                        Task.Delay(5000).Wait();
                    }
                }
            }
            catch (Exception)
            {
                // Do nothing, as the host services already being removed makes Analytics logging no longer of any use.
            }

            if (isDisposing)
            {
                // Only this instance's reference is dropped. The wrapper remains in
                // telemetryClients and its ReferenceCount is unchanged.
                telemetryClientWrapper = null;
            }

            disposed = true;
        }
        ~Analytics()
        {
            Dispose(false);
        }

        /// <summary>
        /// The dictionary is changed in place and the same instance is returned.
        /// </summary>
        private IDictionary<string, string> PseudonymizeProperties(IDictionary<string, string> properties)
        {
            // Handle generic hashing resulting in hashed value if such a key name is found in the dictionary
            // (allows to hash stuff, but still do grouping by the underlying hashed value in telemetry)
            foreach (var key in properties.Keys.ToList())
            {
                if (key.EndsWith("_GenericHash"))
                {
                    // 12 is the length of "_GenericHash".
                    properties[key.Remove(key.Length - 12)] = hasher.GetGenericHashCodeString(properties[key]);
                    _ = properties.Remove(key);
                }
            }

            // Handle fully hashed user ids
            if (properties.TryGetValue(vaultUserIdPropertyString, out string userId))
            {
                // The vault user id is always replaced by its hash. ObjectID below is handled the
                // same way with its own hash function.
                properties[vaultUserIdPropertyString] = hasher.GetUserIdHashCodeString(userId);
            }
            // Object ID shared field, presumed to be guid by default, but possibly something else in these cases where the other sources are just in normal fashion using the actual ID numbers currently
            if (properties.TryGetValue(objectIdPropertyString, out string objectId))
            {
                properties[objectIdPropertyString] = hasher.GetObjectIdHashCodeString(objectId);
            }

            bool foundWinUserName = false;
            bool foundDomainName = false;
            if (properties.TryGetValue(windowsUserNameConfigString, out string winUserName))
            {
                foundWinUserName = true;
            }
            if (properties.TryGetValue(windowsUserDomainConfigString, out string winDomain))
            {
                foundDomainName = true;
            }

            // A lone user name or a lone domain is hashed where it is. When both are present, they
            // are replaced by a single combined key.
            if (!foundDomainName && foundWinUserName)
            {
                properties[windowsUserNameConfigString] = hasher.GetWindowsUserHashCodeString(winUserName);
            }
            else if (foundDomainName && !foundWinUserName)
            {
                properties[windowsUserDomainConfigString] = hasher.GetWindowsDomainHashCodeString(winDomain);
            }
            else if (foundDomainName && foundWinUserName)
            {
                // If username is the same, such as when it was CONTOSO\contoso it will become RANDOMTEXT12345\RANDOMTEXT12345, to distinguish final string must be acceptable as Azure user id
                _ = properties.Remove(windowsUserNameConfigString);
                _ = properties.Remove(windowsUserDomainConfigString);
                string combinedWindowsUsernameAndDomain = hasher.GetWindowsUserHashCodeString(winUserName) + "\\" + hasher.GetWindowsDomainHashCodeString(winDomain);
                // Add throws ArgumentException if WindowsUserNameAndDomain is already present.
                properties.Add(windowsUserNameAndDomainConfigString, combinedWindowsUsernameAndDomain);
            }

            // Login account name and domain are hashed independently and never combined.
            if (properties.TryGetValue(loginAccountUserNameConfigString, out string loginAccountName))
            {
                properties[loginAccountUserNameConfigString] = hasher.GetLoginAccountUserNameHashCodeString(loginAccountName);
            }
            if (properties.TryGetValue(loginAccountUserDomainConfigString, out string loginAccountDomain))
            {
                properties[loginAccountUserDomainConfigString] = hasher.GetLoginAccountUserDomainHashCodeString(loginAccountDomain);
            }

            return properties;
        }

        /// <summary>
        /// For (true, "X") this gives {"properties":[{"NewTelemetryClientInstance":
        /// "TRUE"},{"Product": "X"}], "metrics":[]}. A null or empty product leaves out the second
        /// object. JsonConvert.ToString supplies the quotes and escaping.
        /// </summary>
        public static string BuildInitializedEventJson(bool newTelemetryClientInitialized, string initializedEventProduct)
        {
            string newTelemetryClientInitializationString;
            if (newTelemetryClientInitialized == true)
            {
                newTelemetryClientInitializationString = "TRUE";
            }
            else
            {
                newTelemetryClientInitializationString = "FALSE";
            }

            string initializedEventProductString = "";
            if (!string.IsNullOrEmpty(initializedEventProduct))
            {
                initializedEventProductString = ",{\"Product\": " + JsonConvert.ToString(initializedEventProduct) + "}";
            }

            return "{\"properties\":[{\"NewTelemetryClientInstance\": \"" + newTelemetryClientInitializationString + "\"}" + initializedEventProductString + "], \"metrics\":[]}";
        }

        public void Initialize(TelemetryChannelMode telemetryChannelModeToUse, DebugLogMode debugLogMode, bool enableDeveloperMode, string connectionString, string productEdition, string productVersion, string jsonAdvancedConfig, string jsonGlobalProperties)
        {
            try
            {
                appInsConnectionEstablished = false;

                this.debugLogMode = debugLogMode;
                this.enableDeveloperMode = enableDeveloperMode;
                this.connectionString = connectionString;
                this.productEdition = productEdition;
                this.productVersion = productVersion;

                // Only numeric values 1 and 2 are kept. Zero, negative values and values of 3 or
                // more fall back to ServerMode.
                if ((int)telemetryChannelModeToUse > 0 &&
                    (int)telemetryChannelModeToUse < 3)
                {
                    this.telemetryChannelModeToUse = telemetryChannelModeToUse;
                }
                else
                {
                    this.telemetryChannelModeToUse = TelemetryChannelMode.ServerMode;
                }

                // Modification allowing user to send additional advanced configuration parameters, which are however then cannot be handled gracefully by the server product itself.
                advancedConfigDictionary = ParseJsonProperties(jsonAdvancedConfig);
                // Modification allowing user to send properties which should be marked as persistent for all telemetry
                globalPropertiesDictionary = ParseJsonProperties(jsonGlobalProperties);

                string initializedEventProductString = null;
                // Take the custom InitializedEventProduct configuration setting out of the advanced configuration dictionary, forward to initialized event generated separately if it exists
                if (advancedConfigDictionary.TryGetValue(initializedEventProductConfigString, out string initializedEventProductValue))
                {
                    // Removed so the value goes only into the INITIALIZED event and not into the
                    // advanced configuration.
                    initializedEventProductString = initializedEventProductValue;
                    _ = advancedConfigDictionary.Remove(initializedEventProductConfigString);
                }

                // Set all generic info properties stored into a static dictionary for use with all telemetry clients, as events might be triggered by any installation
                UserSpecificInformation = ExtractUserInformation();

                // The hash is taken after ExtractUserInformation has moved the user keys out of
                // globalPropertiesDictionary, so configurations that differ only in user fields
                // map to the same cached client. Moving this line above that call would split them
                // into separate clients.
                string globalPropertiesHash = hasher.GetGlobalPropertiesHashCodeString(JsonConvert.SerializeObject(globalPropertiesDictionary));

                IServiceCollection services = new ServiceCollection();

                // The services are configured before the cache lookup, so Active.DeveloperMode is
                // set even when an existing client is reused.
                ConfigureTelemetryClientServices(services);

                bool newTelemetryClientInitialized = true;
                // Telemetry client Initializer.
                // Reusing previous telemetry client if global properties are the same for an already initialized client.
                // This can save on network calls and memory usage on multiple client instances which will not represent a usage pattern the user is particularly interested in.
                if (!telemetryClients.TryGetValue(globalPropertiesHash, out TelemetryClientWrapper clientWrapper))
                {
                    // See if we can free client memory no longer in use from stored clients. 
                    // Currently, we can only perform this operation during client initialization, when a new client would spawn with any other configuration instance.
                    if (telemetryClients.Count + 1 > storedTelemetryClientsLimit)
                    {
                        // With 50 clients stored, 50 + 1 > 50 asks for 50 - 50 + 1 = 1 removal.
                        // Only wrappers whose ReferenceCount is 0 are removed, so if none qualify,
                        // the count still grows past the limit.
                        RemoveExtraClients(telemetryClients.Count() - storedTelemetryClientsLimit + 1);
                    }

                    var serviceProvider = services.BuildServiceProvider();

                    telemetryClientWrapper = new TelemetryClientWrapper();
                    telemetryClientWrapper.TelemetryClient = serviceProvider.GetRequiredService<TelemetryClient>();
                    // InitializeTelemetryClient runs before the wrapper is added, so a cached
                    // client always has its context already set.
                    telemetryClientWrapper.ReferenceCount = 1;

                    // InitializeTelemetryClient runs only when a new wrapper is created. On reuse,
                    // the Flushing option is not read, so flushWhenLeaving keeps its current value
                    // and the key stays in advancedConfigDictionary.
                    InitializeTelemetryClient();
                    telemetryClients.Add(globalPropertiesHash, telemetryClientWrapper);
                }
                else
                {
                    telemetryClientWrapper = clientWrapper;
                    // A reused client keeps the context set by whichever Initialize call created
                    // it. The INITIALIZED event reports "FALSE".
                    telemetryClientWrapper.ReferenceCount++;
                    newTelemetryClientInitialized = false;
                }

                // Creating a new sessionId for each server instance running with different registering of analytics
                // May also contain events launched by different users
                sessionId = Guid.NewGuid().ToString();

                // Fix for Win7/8/Server2012 TLS issue
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // This must be set before the INITIALIZED event below, because
                // TrackCustomEventMetricsWithProperties returns early while the flag is false.
                appInsConnectionEstablished = true;

                // Initialized event specifies connection string info used by telemetry client for later events.
                TrackCustomEventMetricsWithProperties("INITIALIZED", "MFANALYTICS", BuildInitializedEventJson(newTelemetryClientInitialized, initializedEventProductString));
            }
            catch (Exception ex)
            {
                _ = ex.Message;
                // Do nothing
            }
        }

        /// <summary>
        /// Removes at most ItemCount entries whose ReferenceCount is 0. Exceptions are rethrown to
        /// Initialize, whose catch leaves appInsConnectionEstablished false.
        /// </summary>
        private static void RemoveExtraClients(int ItemCount)
        {
            try
            {
                foreach (var item in telemetryClients)
                {
                    if (item.Value != null && item.Value.ReferenceCount == 0 && ItemCount >= 1)
                    {
                        telemetryClients.Remove(item.Key);
                        ItemCount--;
                    }
                }
            }
            catch (Exception ex)
            {
                _ = ex.Message;
                throw;
            }
        }

        private IDictionary<string, string> ExtractUserInformation()
        {
            try
            {
                List<string> properties = new List<string>();
                properties.Add(vaultUserIdPropertyString);
                properties.Add(loginAccountLicenseTypePropertyString);
                properties.Add(loginAccountUserNameConfigString);
                properties.Add(loginAccountUserDomainConfigString);
                properties.Add(windowsUserDomainConfigString);
                properties.Add(windowsUserNameConfigString);
                properties.Add(windowsUserNameAndDomainConfigString);
                Dictionary<string, string> tempDict = new Dictionary<string, string>();
                foreach (var item in properties)
                {
                    if (globalPropertiesDictionary.TryGetValue(item, out string retrievedItem))
                    {
                        tempDict.Add(item, retrievedItem);
                        _ = globalPropertiesDictionary.Remove(item);
                    }
                }
                return tempDict;
            }
            catch (Exception ex)
            {
                _ = ex.Message;
                throw;
            }
        }

        public bool ConnectionEstablished()
        {
            return appInsConnectionEstablished;
        }

        public void TrackEvent(string eventName, string eventCategory, string activityId)
        {
            // The Track methods do nothing until Initialize completes. Every exception is
            // swallowed, so a failed event is silently lost.
            if (!appInsConnectionEstablished) return;
            try
            {
                // Keys from UserSpecificInformation never include "Activity" or "session_Id", so
                // this ToDictionary and the Add below cannot collide.
                IDictionary<string, string> taskDictionary = new Dictionary<string, string>
                {
                    { activityIdPropertyString, activityId }  // ActivityId resident task info should be respected in case of double task triggered events such as management studio info retrieval, which by default does NOT do so without this
                }
                .Concat(UserSpecificInformation)
                .ToDictionary(keyValuePair => keyValuePair.Key, KeyValuePair => KeyValuePair.Value);

                taskDictionary.Add("session_Id", sessionId);

                // The event name is "category-name", for example "MFANALYTICS-INITIALIZED".
                string eventSuffix = eventCategory + "-" + eventName;

                telemetryClientWrapper.TelemetryClient.TrackEvent(eventSuffix, taskDictionary);
            }
            catch (Exception ex)
            {
                _ = ex.Message;
                // Do nothing
            }
        }

        public void TrackCustomEvent(string eventName, string eventCategory, string activityId)
        {
            if (!appInsConnectionEstablished) return;
            try
            {
                IDictionary<string, string> taskDictionary = new Dictionary<string, string>
                {
                    { activityIdPropertyString, activityId }  // ActivityId resident task info should be respected in case of double task triggered events such as management studio info retrieval, which by default does NOT do so without this
                }
                .Concat(UserSpecificInformation)
                .ToDictionary(keyValuePair => keyValuePair.Key, KeyValuePair => KeyValuePair.Value);

                taskDictionary.Add("session_Id", sessionId);

                string eventSuffix = eventCategory + "-" + eventName;

                telemetryClientWrapper.TelemetryClient.TrackEvent(eventSuffix, taskDictionary);
            }
            catch (Exception ex)
            {
                _ = ex.Message;
                // Do nothing
            }
        }

        public void TrackCustomEventWithDuration(string eventName, string eventCategory, long eventDuration, string activityId)
        {
            if (!appInsConnectionEstablished) return;
            try
            {
                IDictionary<string, double> taskDictionaryMetrics = new Dictionary<string, double>();
                // The long duration is stored as a double metric named "Duration".
                taskDictionaryMetrics.Add(durationMetricString, eventDuration);

                IDictionary<string, string> taskDictionary = new Dictionary<string, string>
                {
                    { activityIdPropertyString, activityId }  // ActivityId resident task info should be respected in case of double task triggered events such as management studio info retrieval, which by default does NOT do so without this
                }
                .Concat(UserSpecificInformation)
                .ToDictionary(keyValuePair => keyValuePair.Key, KeyValuePair => KeyValuePair.Value);

                taskDictionary.Add("session_Id", sessionId);

                string eventSuffix = eventCategory + "-" + eventName;

                telemetryClientWrapper.TelemetryClient.TrackEvent(eventSuffix, taskDictionary, taskDictionaryMetrics);
            }
            catch (Exception ex)
            {
                _ = ex.Message;
                // Do nothing
            }
        }

        public void TrackCustomEventWithValue(string eventName, string eventCategory, double eventValue, string activityId)
        {
            if (!appInsConnectionEstablished) return;
            try
            {
                IDictionary<string, double> taskDictionaryMetrics = new Dictionary<string, double>();
                taskDictionaryMetrics.Add(valueMetricString, eventValue);

                IDictionary<string, string> taskDictionary = new Dictionary<string, string>
                {
                    { activityIdPropertyString, activityId }  // ActivityId resident task info should be respected in case of double task triggered events such as management studio info retrieval, which by default does NOT do so without this
                }
                .Concat(UserSpecificInformation)
                .ToDictionary(keyValuePair => keyValuePair.Key, KeyValuePair => KeyValuePair.Value);

                taskDictionary.Add("session_Id", sessionId);

                string eventSuffix = eventCategory + "-" + eventName;

                telemetryClientWrapper.TelemetryClient.TrackEvent(eventSuffix, taskDictionary, taskDictionaryMetrics);
            }
            catch (Exception ex)
            {
                _ = ex.Message;
                // Do nothing
            }
        }

        public void TrackCustomEventMetricsWithProperties(string eventName, string eventCategory, string jsonToTrack)
        {
            if (!appInsConnectionEstablished) return;
            try
            {
                IDictionary<string, string> taskDictionary = ParseJsonProperties(jsonToTrack);
                // If the JSON properties already hold a key from UserSpecificInformation or
                // "session_Id", ToDictionary or Add throws ArgumentException. The catch below then
                // drops the whole event.
                taskDictionary = taskDictionary.Concat(UserSpecificInformation).ToDictionary(keyValuePair => keyValuePair.Key, KeyValuePair => KeyValuePair.Value);

                taskDictionary.Add("session_Id", sessionId);

                IDictionary<string, double> taskDictionaryMetrics = ParseJsonMetrics(jsonToTrack);

                string eventSuffix = eventCategory + "-" + eventName;

                telemetryClientWrapper.TelemetryClient.TrackEvent(eventSuffix, taskDictionary, taskDictionaryMetrics);
            }
            catch (Exception ex)
            {
                _ = ex.Message;
                // Do nothing
            }
        }

        public void TrackCustomMetric(string metricName, string metricCategory, double metricValue, string vaultGuid, string userId, string activityId)
        {
            if (!appInsConnectionEstablished) return;
            try
            {
                string metricSuffix = metricCategory + "-" + metricName;

                // Cache locally to save on metric client construction when needed for a lot of consecutive identical named metrics.
                // ActivityId resident task info should be respected in case of double task triggered events such as management studio info retrieval, which by default does NOT do so 
                Metric metric = telemetryClientWrapper.TelemetryClient.GetMetric(metricSuffix, vaultGuidPropertyString, vaultUserIdPropertyString, activityIdPropertyString, MetricConfigurations.Common.Measurement(), MetricAggregationScope.TelemetryClient);

                // Only the user id is hashed. The vault guid and activity id go out as given.
                string userIdHashed = hasher.GetUserIdHashCodeString(userId);
                metric.TrackValue(metricValue, vaultGuid, userIdHashed, activityId);
            }
            catch (Exception ex)
            {
                _ = ex.Message;
                // Do nothing
            }
        }
    }
}
