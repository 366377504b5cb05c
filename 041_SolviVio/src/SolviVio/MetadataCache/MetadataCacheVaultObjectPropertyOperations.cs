/*
 * Wraps a vault's object property operations so that a derived class can answer some calls from a
 * metadata cache while every other call passes straight through. Initialize stores the vault and
 * takes its ObjectPropertyOperations object. Every public method is virtual and passes its
 * arguments unchanged to that stored object, returning the result as is. The class is abstract, so
 * a subclass chooses which calls to override; any call it leaves alone costs the same as calling
 * the vault directly. Initialize has to run before any other method, because the forwarding field
 * stays null until then.
 */
using MFilesAPI;

namespace SolviVio.MetadataCache
{
    /// <summary>
    /// A vault object property operations class that uses a metadata cache for performance.
    /// </summary>
    /// <remarks>
    /// This class is a pass through and will forward any other calls directly to the underlying implementation which might result in a performance hit. Please override them if needed and if metadata is available in the cache.
    /// Override the virtual members and forward all calls using the current context to the instance by base.
    /// </remarks>
    public abstract class MetadataCacheVaultObjectPropertyOperations
        : MFilesAPI.VaultObjectPropertyOperations, MFilesAPI.IVaultObjectPropertyOperations
    {
        /// <summary>
        /// The vault.
        /// </summary>
        private Vault vault;

        /// <summary>
        /// The underlying class we forward the calls to.
        /// </summary>
        private MFilesAPI.VaultObjectPropertyOperations vaultObjectPropertyOperations;

        /// <summary>
        /// Initializes the container.
        /// </summary>
        /// <param name="vault">The vault whose operations the calls are forwarded to.</param>
        public void Initialize(Vault vault)
        {
            // Calling Initialize again replaces both fields, so forwarded calls made afterwards go
            // to the operations of the new vault.
            this.vault = vault;
            // The operations object is read once here and kept; the forwarding methods use this
            // kept reference instead of asking the vault again on each call. Passing a null vault
            // throws NullReferenceException on this line.
            this.vaultObjectPropertyOperations = this.vault.ObjectPropertyOperations;
        }

        /// <summary>
        /// Every member below follows one pattern. It is virtual so a subclass can override it, and
        /// its body passes each argument, in the same order, to the method of the same name on the
        /// stored operations object. Before Initialize that field is null, so any of these calls
        /// throws NullReferenceException.
        /// </summary>
        public virtual AccessControlList GenerateAutomaticPermissionsFromPropertyValues(PropertyValues propertyValues)
        {
            return this.vaultObjectPropertyOperations.GenerateAutomaticPermissionsFromPropertyValues(propertyValues);
        }

        /// <summary>
        /// C# binds optional parameters such as updateFromServer at the call site from the declared
        /// type used. A caller holding this class gets false when it omits the argument, while a
        /// caller going through the interface gets the interface's default; the value received here
        /// is forwarded as given.
        /// </summary>
        public virtual WorkflowAssignment GetAssignment_DEPRECATED(ObjVer objVer, bool updateFromServer = false)
        {
            return this.vaultObjectPropertyOperations.GetAssignment_DEPRECATED(objVer, updateFromServer);
        }

        /// <summary>
        /// Unless a subclass overrides this read, every call reaches the underlying operations
        /// object, even with updateFromServer left at false.
        /// </summary>
        public virtual PropertyValues GetProperties(ObjVer objVer, bool updateFromServer = false)
        {
            return this.vaultObjectPropertyOperations.GetProperties(objVer, updateFromServer);
        }

        public virtual string GetPropertiesAsXML(ObjVer objVer, bool updateFromServer = false)
        {
            return this.vaultObjectPropertyOperations.GetPropertiesAsXML(objVer, updateFromServer);
        }

        /// <summary>
        /// The display and XML variants below pass the same ObjVer and flag through, so each
        /// returns whatever shape the underlying call produces, with nothing reformatted here.
        /// </summary>
        public virtual PropertyValuesForDisplay GetPropertiesForDisplay(ObjVer objVer, bool updateFromServer = false)
        {
            return this.vaultObjectPropertyOperations.GetPropertiesForDisplay(objVer, updateFromServer);
        }

        public virtual NamedValues GetPropertiesForMetadataSync(ObjVer objVer, MFMetadataSyncFormat format)
        {
            return this.vaultObjectPropertyOperations.GetPropertiesForMetadataSync(objVer, format);
        }

        /// <summary>
        /// The whole ObjVers collection is handed over in one call, so the underlying operations
        /// object receives the batch exactly as the caller built it, empty or not.
        /// </summary>
        public virtual PropertyValuesOfMultipleObjects GetPropertiesOfMultipleObjects(ObjVers objectVersions)
        {
            return this.vaultObjectPropertyOperations.GetPropertiesOfMultipleObjects(objectVersions);
        }

        public virtual PropertyValuesWithIconClues GetPropertiesWithIconClues(ObjVer objVer, bool updateFromServer = false)
        {
            return this.vaultObjectPropertyOperations.GetPropertiesWithIconClues(objVer, updateFromServer);
        }

        public virtual PropertyValuesWithIconCluesOfMultipleObjects GetPropertiesWithIconCluesOfMultipleObjects(ObjVers objectVersions)
        {
            return this.vaultObjectPropertyOperations.GetPropertiesWithIconCluesOfMultipleObjects(objectVersions);
        }

        /// <summary>
        /// The int property identifier is passed on without any range check here. What happens for
        /// a value the version does not carry is left to the underlying operations object.
        /// </summary>
        public virtual PropertyValue GetProperty(ObjVer objVer, int property)
        {
            return this.vaultObjectPropertyOperations.GetProperty(objVer, property);
        }
        
        public virtual MFilesAPI.VersionComment GetVersionComment(MFilesAPI.ObjVer objVer)
        {
            return this.vaultObjectPropertyOperations.GetVersionComment(objVer);
        }

        public virtual MFilesAPI.VersionComments GetVersionCommentHistory(MFilesAPI.ObjVer objVer)
        {
            return this.vaultObjectPropertyOperations.GetVersionCommentHistory(objVer);
        }

        public virtual ObjectVersionWorkflowState GetWorkflowState(ObjVer objVer, bool updateFromServer = false)
        {
            return this.vaultObjectPropertyOperations.GetWorkflowState(objVer, updateFromServer);
        }

        /// <summary>
        /// Write operations return the underlying ObjectVersionAndProperties untouched. This base
        /// class does not update any cached copy of the version, so a caching subclass has to do
        /// that in its own override.
        /// </summary>
        public virtual ObjectVersionAndProperties MarkAssignmentComplete(ObjVer objVer)
        {
            return this.vaultObjectPropertyOperations.MarkAssignmentComplete(objVer);
        }

        public virtual ObjectVersionAndProperties RemoveProperty(ObjVer objVer, int property)
        {
            return this.vaultObjectPropertyOperations.RemoveProperty(objVer, property);
        }

        public virtual ObjectVersionAndProperties SetAllProperties(ObjVer objVer, bool allowModifyingCheckedInObject, PropertyValues propertyValues)
        {
            return this.vaultObjectPropertyOperations.SetAllProperties(objVer, allowModifyingCheckedInObject, propertyValues);
        }

        /// <summary>
        /// The ACL defaults (automatic enforcing mode, null ACL) apply only when the caller leaves
        /// them out. Whatever the caller supplies, including an explicit null aclProvided, is
        /// passed straight through.
        /// </summary>
        public virtual ObjectVersionAndProperties SetAllPropertiesWithPermissions(ObjVer objVer, bool allowModifyingCheckedInObject, PropertyValues propertyValues, MFACLEnforcingMode aclEnforcingMode = MFACLEnforcingMode.MFACLEnforcingMode_Automatic, AccessControlList aclProvided = null)
        {
            return this.vaultObjectPropertyOperations.SetAllPropertiesWithPermissions(objVer, allowModifyingCheckedInObject, propertyValues, aclEnforcingMode, aclProvided);
        }

        /// <summary>
        /// The Ex variants add an electronicSignature object, which is forwarded as is; this class
        /// neither inspects nor converts it.
        /// </summary>
        public virtual ObjectVersionAndProperties SetAllPropertiesWithPermissionsEx(ObjVer objVer, bool allowModifyingCheckedInObject, PropertyValues propertyValues, MFACLEnforcingMode aclEnforcingMode = MFACLEnforcingMode.MFACLEnforcingMode_Automatic, AccessControlList ACLProvided = null, object electronicSignature = null)
        {
            return this.vaultObjectPropertyOperations.SetAllPropertiesWithPermissionsEx(objVer, allowModifyingCheckedInObject, propertyValues, aclEnforcingMode, ACLProvided, electronicSignature);
        }

        public virtual ObjectVersionAndProperties SetAssignment_DEPRECATED(ObjVer objVer, WorkflowAssignment assignment)
        {
            return this.vaultObjectPropertyOperations.SetAssignment_DEPRECATED(objVer, assignment);
        }

        /// <summary>
        /// Both the update flags and their TypedValue values are forwarded. A value paired with a
        /// false flag is still sent on, and the underlying call decides whether to use it.
        /// </summary>
        public virtual ObjectVersionAndProperties SetCreationInfoAdmin(ObjVer objVer, bool updateCreatedBy, TypedValue createdBy, bool updateCreated, TypedValue createdUtc)
        {
            return this.vaultObjectPropertyOperations.SetCreationInfoAdmin(objVer, updateCreatedBy, createdBy, updateCreated, createdUtc);
        }

        public virtual ObjectVersionAndProperties SetLastModificationInfoAdmin(ObjVer objVer, bool updateLastModifiedBy, TypedValue lastModifiedBy, bool updateLastModified, TypedValue lastModifiedUtc)
        {
            return this.vaultObjectPropertyOperations.SetLastModificationInfoAdmin(objVer, updateLastModifiedBy, lastModifiedBy, updateLastModified, lastModifiedUtc);
        }

        public virtual ObjectVersionAndProperties SetProperties(ObjVer objVer, PropertyValues propertyValues)
        {
            return this.vaultObjectPropertyOperations.SetProperties(objVer, propertyValues);
        }

        /// <summary>
        /// The parameters for several objects go on as one request; nothing here splits them per
        /// object or merges the results.
        /// </summary>
        public virtual ObjectVersionAndPropertiesOfMultipleObjects SetPropertiesOfMultipleObjects(SetPropertiesParamsOfMultipleObjects setPropertiesParamsOfObjects)
        {
            return this.vaultObjectPropertyOperations.SetPropertiesOfMultipleObjects(setPropertiesParamsOfObjects);
        }

        public virtual ObjectVersionAndProperties SetPropertiesWithPermissions(ObjVer objVer, PropertyValues propertyValues, MFACLEnforcingMode aclEnforcingMode = MFACLEnforcingMode.MFACLEnforcingMode_Automatic, AccessControlList aclProvided = null)
        {
            return this.vaultObjectPropertyOperations.SetPropertiesWithPermissions(objVer, propertyValues, aclEnforcingMode, aclProvided);
        }

        public virtual ObjectVersionAndProperties SetPropertiesWithPermissionsEx(ObjVer objVer, PropertyValues propertyValues, MFACLEnforcingMode aclEnforcingMode = MFACLEnforcingMode.MFACLEnforcingMode_Automatic, AccessControlList aclProvided = null, object electronicSignature = null)
        {
            return this.vaultObjectPropertyOperations.SetPropertiesWithPermissionsEx(objVer, propertyValues, aclEnforcingMode, aclProvided, electronicSignature);
        }

        public virtual ObjectVersionAndProperties SetProperty(ObjVer objVer, PropertyValue propertyValue)
        {
            return this.vaultObjectPropertyOperations.SetProperty(objVer, propertyValue);
        }

        public virtual ObjectVersionAndProperties SetVersionComment(ObjVer objVer, PropertyValue versionComment)
        {
            return this.vaultObjectPropertyOperations.SetVersionComment(objVer, versionComment);
        }

        public virtual ObjectVersionAndProperties SetWorkflowState(ObjVer objVer, ObjectVersionWorkflowState workflowState)
        {
            return this.vaultObjectPropertyOperations.SetWorkflowState(objVer, workflowState);
        }

        /// <summary>
        /// electronicSignature defaults to null when omitted, in the same way as in the other Ex
        /// setters.
        /// </summary>
        public virtual ObjectVersionAndProperties SetWorkflowStateEx(ObjVer objVer, ObjectVersionWorkflowState workflowState, object electronicSignature = null)
        {
            return this.vaultObjectPropertyOperations.SetWorkflowStateEx(objVer, workflowState, electronicSignature);
        }

        public virtual PropertyValues CreatePropertiesFromFileInformation(FileInformation fileInformation)
        {
            return this.vaultObjectPropertyOperations.CreatePropertiesFromFileInformation(fileInformation);
        }

        /// <summary>
        /// The workflow and stateTransition ints and the versionComment string all pass through
        /// unchanged; this non-Ex form carries no signature argument.
        /// </summary>
        public virtual ObjectVersionAndProperties SetWorkflowStateTransition(ObjVer objVer, int workflow, int stateTransition, string versionComment)
        {
            return this.vaultObjectPropertyOperations.SetWorkflowStateTransition(objVer, workflow, stateTransition, versionComment);
        }

        public virtual ObjectVersionAndProperties SetWorkflowStateTransitionEx(ObjVer objVer, int workflow, int stateTransition, string versionComment, object electronicSignature)
        {
            return this.vaultObjectPropertyOperations.SetWorkflowStateTransitionEx(objVer, workflow, stateTransition, versionComment, electronicSignature);
        }

        public virtual PropertyValuesOfMultipleObjectsForDisplay GetPropertiesOfMultipleObjectsForDisplay(ObjVers objectVersions)
        {
            return this.vaultObjectPropertyOperations.GetPropertiesOfMultipleObjectsForDisplay(objectVersions);
        }

        /// <summary>
        /// The ByUser variants add a userID that is forwarded unchanged, with no lookup of that
        /// user in any cache here.
        /// </summary>
        public virtual ObjectVersionAndProperties MarkAssignmentCompleteByUser(ObjVer objVer, int userID)
        {
            return this.vaultObjectPropertyOperations.MarkAssignmentCompleteByUser(objVer, userID);
        }

        public virtual ObjectVersionAndProperties ApproveOrRejectAssignment(ObjVer objVer, bool approve)
        {
            return this.vaultObjectPropertyOperations.ApproveOrRejectAssignment(objVer, approve);
        }

        /// <summary>
        /// The approve flag and userID are passed together, so approval and rejection both reach
        /// the same underlying method.
        /// </summary>
        public virtual ObjectVersionAndProperties ApproveOrRejectAssignmentByUser(ObjVer objVer, bool approve, int userID)
        {
            return this.vaultObjectPropertyOperations.ApproveOrRejectAssignmentByUser(objVer, approve, userID);
        }
    }
}
