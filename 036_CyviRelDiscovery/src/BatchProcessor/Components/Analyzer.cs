/*
 * Runs one object version through discovery analysis inside a batch. It checks the object against
 * the configured filter, records batch counters and first and latest object info on the shared
 * instance state, then writes the object's file content to a temporary file and hands it to the
 * host component's procedure instruction. Instance state is changed under a lock on the manager's
 * InstanceModels dictionary, the same object InstanceModelManager locks. Failures in the filter
 * check or in local analysis are recorded on the instance model and give an empty MetadataResult.
 * Errors that are neither file-read nor remoting failures also pause the instance.
 */
using SolviVio.Configuration.Logic.ConfigurationStorage;
using System;
using System.Collections.Generic;
using System.IO;
using CyviRel.BatchProcessor.Components;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Configuration;
using CyviRel.Extensibility.Logic.Helpers;
using CyviRel.Extensibility.Model.Common;
using CyviRel.BatchProcessor.Configuration;
using MFilesAPI;
using CyviRel.BatchProcessor;
using CyviRel.Configuration;
using System.Runtime.InteropServices;
using MfOaBoolExpParser;
using CyviRel.Discovery.Helpers;
using System.Collections.Concurrent;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Applications;
using CyviRel.Discovery.ObjectAnalyzer;
using CyviRel.AIVaultAppFramework.Analytics;

namespace CyviRel.Discovery.BatchProcessor.Components
{
    internal class Analyzer 
    {
        private readonly IMessageSink messageSink;
        private readonly DiscoveryInstanceModel instanceModel;
        
        /// <summary>
        /// Stays null when no indexing configuration is given, and Analyze then lets every object
        /// through the filter check.
        /// </summary>
        private FilterCriteria FilterCriteria { get; }
        /// <summary>
        /// Defaults to true and keeps that value when the constructor gets no indexing
        /// configuration.
        /// </summary>
        private bool IndexingConfigurationEnabled { get; } = true;
        private Application Application { get; }
        /// <summary>
        /// Its procedureInstruction runs the analysis. It can be swapped later through
        /// SetHostComponent.
        /// </summary>
        private Component hostComponent;

        /// <summary>
        /// Handed to each RuntimeEnvironment built in PerformLocalAnalysis. SetCachedPropertyDefs
        /// replaces it for later analyses.
        /// </summary>
        private Dictionary<int, PropertyDef> CachedPropertyDefs { get; set; }

        /// <summary>
        /// Both extension sets stay empty unless an indexing configuration supplies extension lists
        /// to parse.
        /// </summary>
        public HashSet<string> AcceptedFileExtensions { get; private set; } = new HashSet<string>();
        public HashSet<string> IgnoredFileExtensions { get; private set; } = new HashSet<string>();

        public Analyzer(IIndexingConfiguration indexingConfiguration, Application application, IMessageSink messageSink, DiscoveryInstanceModel instanceModel, Component hostComponent, Dictionary<int, PropertyDef> cachedPropertyDefs)
        {
            this.Application = application;
            this.messageSink = messageSink;
            this.instanceModel = instanceModel;
            this.hostComponent = (Component)hostComponent;
            this.CachedPropertyDefs = cachedPropertyDefs;
            // Without a configuration, the filter, the enabled flag and the extension sets all
            // keep their defaults.
            if (indexingConfiguration != null)
            {
                this.IndexingConfigurationEnabled = indexingConfiguration.Enabled;
                this.FilterCriteria = indexingConfiguration.ObjectFilterCriteria;
                this.AcceptedFileExtensions = FilterCriteria.ParseFileExtensions(this.FilterCriteria.AcceptedFileExtensions);
                this.IgnoredFileExtensions = FilterCriteria.ParseFileExtensions(this.FilterCriteria.IgnoredFileExtensions);
            }
            
        }
        

        /// <summary>
        /// isAnalyzed becomes true only after the object passes the filter and is counted.
        /// piiSensitive and evidence keep the values set at the start of this method.
        /// </summary>
        public MetadataResult Analyze(
            IObjectFileAccessor objectFileAccessor, 
                    IOperationContext operationContext, 
                    MFilesAPI.ObjectVersionAndProperties ovap, out bool piiSensitive, out List<string> evidence, out bool isAnalyzed)
        {
            piiSensitive = false;
            evidence = new List<string>();
            isAnalyzed = false;

            ObjVer objVer = ovap.ObjVer;
            MFilesAPI.ObjectFiles files = ovap.VersionData.Files;
            // Casts the state to the concrete InstanceState type so the batch fields below can be
            // set.
            InstanceState state = (InstanceState)instanceModel.State;

            // Check if we want to process the object, according to the current filters

            try
            {
                // Returns early without counting the object when it fails the criteria.
                // FilteredObjectCount only counts objects that pass.
                if (this.FilterCriteria != null &&
                    !this.FilterCriteria.MatchesAnalysisCriteria(objectFileAccessor, this.IndexingConfigurationEnabled, state.Vault))
                {
                    return new MetadataResult(); // Do not include the item.
                }
                state.FilteredObjectCount++;
            }
            catch (Exception e)
            {
                // A filter exception is both reported and added as an error on the instance. The
                // object is then skipped like a filtered one.
                this.messageSink.ReportException(e, ovap.ObjVer.ObjID);
                instanceModel.AddError(ovap.ObjVer.ObjID, e);
                return new MetadataResult(); // Do not include the item.
            }

            // indexed file size accounting for the current batch
            long objectFileSize = 0;
            // Adds up the logical size of every file. For example, files of 100 and 250 bytes add
            // 350 to the batch's analyzed size. An object with no files adds 0.
            if (files != null)
            {
                foreach (MFilesAPI.ObjectFile file in files)
                {
                    objectFileSize += file.LogicalSizeEx.Size;
                }
            }

            // Log object is accessed.
            this.instanceModel.IncrementObjectsAnalyzedInCurrentBatch(objectFileSize);
            lock (instanceModel.InstanceModelManager.InstanceModels)
            {
                // Only the first object of a batch fills this field. Later objects see a non-blank
                // value and leave it unchanged.
                if (string.IsNullOrWhiteSpace(state.FirstAnalyzedObjectInfoInCurrentBatch))
                    state.FirstAnalyzedObjectInfoInCurrentBatch = Actor.ObjectInfoString(ovap);
            }
            // Overwritten for each object, so it always holds the most recent object analyzed in
            // the batch.
            lock (instanceModel.InstanceModelManager.InstanceModels)
                state.LatestAnalyzedObjectInfoInCurrentBatch = Actor.ObjectInfoString(ovap);
            var objectInfoString = Actor.ObjectInfoString(ovap);
            this.messageSink.ReportDiagnosticsMessage("Accessing object " + objectInfoString, ovap.ObjVer.ObjID);

            // Set before local analysis runs, so it stays true even when the analysis fails and
            // returns an empty result.
            isAnalyzed = true;

            MetadataResult res = this.PerformLocalAnalysis(this.Application, 
                operationContext, objectFileAccessor, ovap.ObjVer.ObjID, objVer, 
                ovap);

            this.messageSink.ReportDiagnosticsMessage("Analyzing object completed: " + objectInfoString, ovap.ObjVer.ObjID);

            return res;
        }


        /// <summary>
        /// Returns null when no parameters are configured. Otherwise it returns a one-element list.
        /// </summary>
        private List<VariableValueList> GetParameters(ObjID objid)
        {
            lock (instanceModel.InstanceModelManager.InstanceModels)
            {
                if (instanceModel.ExecutableCustomConfigurationByScenario.ParametrizedAnalysisItem.Parameters == null)
                {
                    return null;
                }
                string err_msg = "";
                VariableValueList parameters = VariableHelper.ParseParameters(instanceModel.ExecutableCustomConfigurationByScenario.ParametrizedAnalysisItem.Parameters, out err_msg);

                // A parse error is only reported as a diagnostic, and the parsed parameters are
                // still returned.
                if (!string.IsNullOrWhiteSpace(err_msg))
                {
                    messageSink.ReportDiagnosticsMessage(err_msg, objid);
                }

                return new List<VariableValueList>() { parameters };
            }
        }
        #region Local Analysis as local service
        /// <summary>
        /// Copies the object's file content into a temporary file that the content source can read,
        /// then runs the host component's procedure instruction on it. When the component has no
        /// procedure instruction, the method falls through to the empty result.
        /// </summary>
        private MetadataResult PerformLocalAnalysis(Application application, IOperationContext operationContext, IObjectFileAccessor objectFileAccessor, ObjID objid, ObjVer ov, ObjectVersionAndProperties ovap)
        {
            List<VariableValueList> parameters = GetParameters(objid);
            string localFile = null;
            try
            {
                localFile = Path.GetTempFileName();
                // Path.GetTempFileName creates an empty file, which is then overwritten with the
                // content as text.
                File.WriteAllText(localFile, objectFileAccessor.GetFileContent());

                var fileContentSource = new FileContentSourceCollection { new FileContentSourceWrapper(this.Application.ApplicationContext.ServerAccess, objectFileAccessor, localFile) };
                if( hostComponent.procedureInstruction!=null)
                {
                    MetadataRequest metadataRequest = new MetadataRequestWrapper(ovap.Properties, 
                    
                        fileContentSource, objid.Type, ov, "");

                    CyviRel.Discovery.ObjectAnalyzer.RuntimeEnvironment runtimeEnvironment = new CyviRel.Discovery.ObjectAnalyzer.RuntimeEnvironment(
                        application, operationContext, metadataRequest, CachedPropertyDefs);


                    return hostComponent.procedureInstruction.Execute(runtimeEnvironment, parameters);
                }
                
            }
            catch (Exception s)
            {


                // Every caught error is recorded on the instance. The branches below only choose
                // how it is reported.
                instanceModel.AddError(ovap.ObjVer.ObjID, s);

                if (objectFileAccessor.ErrorInReadingFileContent)
                {
                    messageSink.LogEvent(ov.ObjID, $"Could not access associated file \"{objectFileAccessor.Filename}\" for this object.");
                }
                else if (s is System.Runtime.Remoting.RemotingException)
                {
                    messageSink.LogEvent(ov.ObjID, "Could not access remote object for file \"" + objectFileAccessor.Filename);
                }
                else 
                {
                    // Errors that are neither file-read nor remoting failures are treated as
                    // unrecoverable and pause the whole instance through the host service.
                    messageSink.ReportException(s, null);
                
                   // pausing the batch tasks containing Discovery Connection
                    instanceModel.InstanceModelManager.GetHostService().Pause(instanceModel.State.InstanceId, instanceModel, "Paused automatically due to unrecoverable error(s).", true);
                }
                
            }
            finally
            {
                // localFile stays null if GetTempFileName itself threw, so deletion is only tried
                // once a temp file exists.
                if (!string.IsNullOrEmpty(localFile))
                    File.Delete(localFile);
            }

            // Reached after any caught exception or when there is no procedure instruction.
            return new MetadataResult(); // Returns empty metadata set!
        }
        #endregion

        #region Host Component
        /// <summary>
        /// Throws InvalidCastException if the component is not a Component.
        /// </summary>
        public void SetHostComponent(IBatchProcessorComponent batchProcessorComponent)
        {
            this.hostComponent = (Component)batchProcessorComponent;
        }
        #endregion

        #region Cached PropertyDefs
        public void SetCachedPropertyDefs(Dictionary<int, PropertyDef> cachedPropertyDefs)
        {
            this.CachedPropertyDefs = cachedPropertyDefs;
        }
        #endregion
    }
}
