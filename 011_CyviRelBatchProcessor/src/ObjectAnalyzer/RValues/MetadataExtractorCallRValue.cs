/*
 * Obtains metadata suggestions by calling a remote extractor component, which is located by alias
 * through the application's extension registry. Connect registers a setter that stores the
 * component once the registry supplies it, and Disconnect releases it. GetValueRef connects on
 * first use, derives a request from the original one and runs the extraction under a Polly retry
 * policy. Each failed attempt logs a warning and reconnects before the next try, so the component
 * field can be replaced between attempts. PopulateThesaurus merges the extractor's own terminology
 * into the thesaurus when a component is available.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.Common;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using Polly;
using CyviRel.BatchProcessor.Models;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.RValues
{
    public class MetadataExtractorCallRValue
        : RValue
    {
        /// <summary>
        /// Number of retries after the first attempt, so a failing extraction is called up to six
        /// times in total.
        /// </summary>
        const int MaxRetries = 5;
        /// <summary>
        /// Fixed wait in seconds between attempts; with five retries, a call that keeps failing
        /// waits 50 seconds in all before the final exception reaches the caller.
        /// </summary>
        const int RetryDuration = 10;

        private readonly string metadataExtractorComponentAlias;
        private readonly List<RequestTermSetting> requestTermSettings;
        private readonly uint timeoutInMs;
        /// <summary>
        /// Passed to the extension registry in its string form, or as null when absent.
        /// </summary>
        private readonly object configuration;

        /// <summary>
        /// Stays null until the setter receives a component whose Target is non-null; Disconnect
        /// clears it again.
        /// </summary>
        private RemoteRef<IMetadataExtractorComponent> remoteMetadataExtractorComponent;
        
        public MetadataExtractorCallRValue
        (
            string metadataExtractorComponentAlias,
            List<RequestTermSetting> requestTermSettings,
            uint timeoutInMs,
            object configuration
        )
        {
            this.metadataExtractorComponentAlias = metadataExtractorComponentAlias;
            this.requestTermSettings = requestTermSettings;
            this.timeoutInMs = timeoutInMs;
            this.configuration = configuration;
        }

        public void Connect
        (
            IApplicationContext applicationContext
        )
        {
            // The component is delivered through the setter callback, which wraps it in a
            // RemoteRef and passes it to SetMetadataExtractorComponent.
            applicationContext
                .ServerAccess
                .ApplicationExtensions
                .InstallApplicationExtensionSetterByAlias<IMetadataExtractorComponent>
                (
                    metadataExtractorComponentAlias,
                    configuration?.ToString(),
                    component => SetMetadataExtractorComponent(new RemoteRef<IMetadataExtractorComponent>(component))
                );
        }

        public void Disconnect
        (
            IApplicationContext applicationContext
        )
        {
            // Releases the remote reference before clearing the field; a second call does nothing
            // because the field is then null.
            if (remoteMetadataExtractorComponent != null)
            {
                remoteMetadataExtractorComponent.Release();
                remoteMetadataExtractorComponent = null;
            }
        }

        private void SetMetadataExtractorComponent
        (
            RemoteRef<IMetadataExtractorComponent> remoteComponent
        )
        {
            // A wrapper with no target is dropped, and any previously stored component stays in
            // place.
            if (remoteComponent.Target == null)
            {
                return;
            }

            remoteMetadataExtractorComponent = remoteComponent;
        }

        public override Task PopulateThesaurus
        (
            IOperationContext operationContext,
            SimpleThesaurus thesaurus
        )
        {
            return Task.Run
            (
                () =>
                {
                    // Without a connected component the task completes having added nothing; no
                    // connection is attempted here.
                    if
                    (
                        remoteMetadataExtractorComponent != null
                        &&
                        remoteMetadataExtractorComponent.Target != null
                    )
                    {
                        var extractorTerminology = remoteMetadataExtractorComponent.Target.GetTerminology(operationContext);
                        thesaurus.MergeThesaurus(extractorTerminology.Thesaurus);
                    }
                }
            );
        }
        
        private MetadataResult GetResults
        (
            RuntimeEnvironment runtimeEnvironment,
            MetadataRequest metadataRequest,
            ILoggingContext parentLoggingContext = null
        )
        {
            MetadataResult resultUnfiltered = null;

            // Any exception from the extraction triggers a retry. After the fifth retry fails,
            // Execute rethrows that last exception to the caller.
            var retryPolicy = Policy.Handle<Exception>().WaitAndRetry
            (
                MaxRetries,
                (
                    retryAttempt =>
                    {
                        return TimeSpan.FromSeconds(RetryDuration);
                    }
                ),
                (
                    (Exception e, TimeSpan timeSpan, int retryCount, Context context) =>
                    {
                        // The warning names the target object, so repeated failures can be traced
                        // per object.
                        var noticeObjectVer = metadataRequest.TargetObject;
                        var noticeObjId = new ObjectReference
                        (
                            objID: noticeObjectVer.ObjID,
                            isManaged: noticeObjectVer.ObjID.IsManaged()
                        );

                        // Remaining tries are counted down from the retry number: on the second
                        // failure retryCount is 2, and the message says it will try 3 more times.
                        var errorMessage = $"{noticeObjId} "
                            + $"Error connecting to remote metadata extractor: {e.Message} "
                            + $" Will try again {MaxRetries - retryCount} times.";
                        errorMessage += $" Waiting {timeSpan.TotalSeconds} ";
                        errorMessage += "seconds before next attempt.";
                        
                        parentLoggingContext?.Warn($"{errorMessage}");
                            
                        // Drops the current component and asks the registry for a fresh one, so
                        // the next attempt does not reuse the reference that just failed.
                        Disconnect
                        (
                            runtimeEnvironment.Application.ApplicationContext
                        );
                        
                        Connect
                        (
                            runtimeEnvironment.Application.ApplicationContext
                        );
                    }
                )
            );

            retryPolicy.Execute
            (
                () =>
                {
                    // If the field is null or its target is null when this runs, the access throws
                    // and is retried like any other failure. The configured timeout is passed on
                    // every attempt.
                    resultUnfiltered = remoteMetadataExtractorComponent.Target.ExtractMetadata
                    (
                        runtimeEnvironment.OperationContext,
                        metadataRequest,
                        new OperationOptions()
                        {
                            TimeoutInMs = timeoutInMs
                        }
                    );
                }
            );

            return resultUnfiltered;
        }
        
        public override MetadataResult GetValueRef
        (
            RuntimeEnvironment runtimeEnvironment,
            ILoggingContext parentLoggingContext = null
        )
        {
            // Derives the request from the original one and carries over its custom data. It is
            // built once, before any retry, and reused by every attempt.
            var metadataRequest = MetadataRequest.Rephrase
            (
                runtimeEnvironment.OriginalMetadataRequest,
                null,
                runtimeEnvironment.OriginalMetadataRequest.CustomData
            );

            // The first call connects. A component that was stored but whose target is now null
            // counts as unresolved and fails at once, without going through the retry policy.
            if (remoteMetadataExtractorComponent == null)
            {
                Connect(runtimeEnvironment.Application.ApplicationContext);
            }
            else if (remoteMetadataExtractorComponent.Target == null)
            {
                throw new ApplicationException
                (
                    "Remote metadata extractor component has not been resolved.\r\n"
                    + "\r\n"
                    + "A root cause may be that some required intelligence service application has not been \r\n"
                    + "properly installed to the vault or is not yet ready to provide metadata suggestions\r\n"
                    + "(e.g. M-Files Smart Classifier or Information Extractor).\r\n"
                    + "\r\n"
                    + "Please consult the Batch Processor installation and configuring instructions.\r\n"
                );
            }

            return GetResults
            (
                runtimeEnvironment,
                metadataRequest,
                parentLoggingContext
            );
        }
    }
}
