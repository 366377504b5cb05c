/*
 * Gives an object a default workflow when its property values set a class but no workflow. Both
 * public methods scan the values for the class and workflow properties and log a warning when both
 * are present. Otherwise they look the class up in a static class-to-workflow cache and append
 * workflow and state-transition properties when an entry is found. The cache is filled from the
 * vault when it is empty, and class names are cached separately for the warning text. Neither
 * cache is cleared here.
 */
namespace CyviRel.BatchProcessor.Helpers
{
    using SolviVio.Configuration.Logging;
    using MFilesAPI;
    using System;
    using System.Collections.Generic;
    using System.Linq;


    public static class WorkflowHelper
    {
        /// <summary>
        /// Maps a class ID to a two-element array, where [0] is the workflow ID and [1] is the
        /// state-transition ID. It is public and settable, so callers can preload or replace it.
        /// </summary>
        public static Dictionary<int, int[]> CachedClassWorkflows { get; set; } =
            new Dictionary<int, int[]>();
        private static Dictionary<int, string> CachedClassNames { get; } = new Dictionary<int, string>();

        /// <summary>
        /// Returns the cached name, or fetches it from the vault once and stores it.
        /// </summary>
        private static string GetClassName(Vault vault, int classId)
        {
            if (CachedClassNames.ContainsKey(classId))
            {
                return CachedClassNames[classId];
            }

            var className = vault.ClassOperations.GetObjectClass(classId).Name;
            CachedClassNames.Add(classId, className);
            return className;
        }

        /// <summary>
        /// Walks every class in the vault and caches an entry for each class that has a positive
        /// workflow ID and at least one state transition. Each entry holds the workflow ID and the
        /// ID of the transition at index Count. Entries already present are kept, not overwritten.
        /// </summary>
        private static void FillCacheWithClassWorkflowIds(Vault vault)
        {
            var classes = vault.ClassOperations.GetAllObjectClasses();
            foreach (ObjectClass objectClass in classes)
            {
                if (objectClass.Workflow <= 0)
                {
                    continue;
                }

                var workflowStates =
                    vault.WorkflowOperations.GetWorkflowStateTransitions(objectClass.Workflow, new TypedValueClass());

                if (workflowStates.Count <= 0)
                {
                    continue;
                }

                if (CachedClassWorkflows.ContainsKey(objectClass.ID))
                {
                    continue;
                }

                CachedClassWorkflows.Add(objectClass.ID, new[] { objectClass.Workflow, workflowStates[workflowStates.Count].ID });
            }
        }

        public static bool AddWorkflowPropertyIfNecessary(Vault vault, ObjVer objVer,
            ILoggingContext parentLoggingContext, ref PropertyValues propertyValues)
        {
            int? classId = null;
            var hasWorkflow = false;

            // The loop stops at the first workflow property holding a lookup, so a class property
            // listed after it is never read and classId stays null.
            foreach (PropertyValue propertyValue in propertyValues)
            {
                if (propertyValue.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)
                {
                    classId = propertyValue.Value.GetLookupID();
                }

                if (propertyValue.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow &&
                    propertyValue.Value.GetValueAsLookup() != null)
                {
                    hasWorkflow = true;
                    break;
                }
            }

            // Example: values holding Class=5 and a Workflow lookup log this warning and then
            // return false below.
            if (classId.HasValue && hasWorkflow)
            {
                var message =
                    $"Unable to change class to \"{GetClassName(vault, classId.Value)}\" due to the object having a workflow";
                parentLoggingContext?.Warn($"{message}");
            }

            if (!classId.HasValue || hasWorkflow)
            {
                return false;
            }

            // The cache is filled only while it is empty; a class missing from a non-empty cache
            // is not looked up again.
            if (CachedClassWorkflows == null || !CachedClassWorkflows.Any())
            {
                FillCacheWithClassWorkflowIds(vault);
            }

            // Example: Class=5 with cache entry 5 -> [12, 34] appends Workflow=12 and
            // StateTransition=34 and returns true. A class absent from the cache returns false
            // with no change. Entries built by FillCacheWithClassWorkflowIds always have a
            // positive workflow ID, so the zero test only screens entries supplied through the
            // public property.
            if (CachedClassWorkflows.TryGetValue(classId.Value, out var ids) && ids[0] != 0)
            {
                var propertyValueWorkflow = new PropertyValueClass();
                propertyValueWorkflow.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow;
                propertyValueWorkflow.TypedValue.SetValue(MFDataType.MFDatatypeLookup, ids[0]);
                propertyValues.Add(-1, propertyValueWorkflow);

                var propertyValueWorkflowState = new PropertyValueClass();
                propertyValueWorkflowState.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition;
                propertyValueWorkflowState.TypedValue.SetValue(MFDataType.MFDatatypeLookup, ids[1]);
                propertyValues.Add(-1, propertyValueWorkflowState);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Follows the same steps as AddWorkflowPropertyIfNecessary, but reads and appends
        /// PropertyValueWithMetadata items and sets each value through Value rather than
        /// TypedValue.
        /// </summary>
        public static bool AddWorkflowPropertyWithMetadataIfNecessary(Vault vault, ObjVer objVer, 
            ILoggingContext parentLoggingContext, ref PropertyValueWithMetadataArray propertyValuesWithMetadata)
        {
            int? classId = null;
            var hasWorkflow = false;

            foreach (PropertyValueWithMetadata propertyValue in propertyValuesWithMetadata)
            {
                if (propertyValue.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)
                {
                    classId = propertyValue.Value.GetLookupID();   
                }

                if (propertyValue.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow &&
                    propertyValue.Value.GetValueAsLookup() != null)
                {
                    hasWorkflow = true;
                    break;
                }
            }

            if (classId.HasValue && hasWorkflow)
            {
                var message =
                    $"Unable to change class to \"{GetClassName(vault, classId.Value)}\" due to the object having a workflow";
                parentLoggingContext?.Warn($"{message}");
            }

            if (!classId.HasValue || hasWorkflow)
            {
                return false;
            }

            if (CachedClassWorkflows == null || !CachedClassWorkflows.Any())
            {
                FillCacheWithClassWorkflowIds(vault);
            }

            if (CachedClassWorkflows.TryGetValue(classId.Value, out var ids) && ids[0] != 0)
            {
                var propertyValueWorkflow = new PropertyValueWithMetadataClass();
                propertyValueWorkflow.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow;
                propertyValueWorkflow.Value.SetValue(MFDataType.MFDatatypeLookup, ids[0]);
                propertyValuesWithMetadata.Add(-1, propertyValueWorkflow);

                var propertyValueWorkflowState = new PropertyValueWithMetadataClass();
                propertyValueWorkflowState.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition;
                propertyValueWorkflowState.Value.SetValue(MFDataType.MFDatatypeLookup, ids[1]);
                propertyValuesWithMetadata.Add(-1, propertyValueWorkflowState);

                return true;
            }

            return false;
        }
    }
}
