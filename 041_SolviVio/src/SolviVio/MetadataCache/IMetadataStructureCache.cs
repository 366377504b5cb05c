/*
 * Declares lookups that turn an alias or GUID string into a numeric identifier for classes, object
 * types, property definitions, workflows, states, transitions, users and groups, and that fetch
 * structure and admin objects by numeric identifier. Every member takes the vault as its first
 * argument.
 */
namespace SolviVio.MetadataCache
{
    using MFilesAPI;

    /// <summary>
    /// Provides a standardized interface for retrieving use-to-name mappings.
    /// </summary>
    public interface IMetadataStructureCache
    {
        int GetClassIdByAlias(Vault vault, string alias);
        int GetClassIdByGuid(Vault vault, string guid);
        /// <summary>
        /// Not every kind has both forms: named ACLs have only an alias lookup and users only a
        /// GUID lookup.
        /// </summary>
        int GetNamedACLIdByAlias(Vault vault, string alias);
        int GetObjectTypeIdByAlias(Vault vault, string alias);
        int GetObjectTypeIdByGuid(Vault vault, string guid);
        int GetPropertyDefIdByAlias(Vault vault, string alias);
        int GetPropertyDefIdByGuid(Vault vault, string guid);
        int GetUserGroupIdByAlias(Vault vault, string alias);
        int GetWorkflowIdByAlias(Vault vault, string alias);
        int GetWorkflowIdByGuid(Vault vault, string guid);
        int GetWorkflowStateIdByAlias(Vault vault, string alias);
        int GetWorkflowStateIdByGuid(Vault vault, string guid);
        int GetWorkflowStateTransitionIdByAlias(Vault vault, string alias);
        int GetWorkflowStateTransitionIdByGuid(Vault vault, string guid);
        int GetUserIdByGuid(Vault vault, string guid);
        int GetUserGroupIdByGuid(Vault vault, string guid);

        /// <summary>
        /// This one resolves an object rather than a structure element, so it returns an ObjID,
        /// which carries both type and ID, instead of a single int.
        /// </summary>
        ObjID GetObjIDByGuid(Vault vault, string objectGuid);

        ObjectClassAdmin GetObjectClassAdmin(Vault vault, int classId);
        ObjectClass GetObjectClass(Vault vault, int classId);
        ObjTypeAdmin GetObjectTypeAdmin(Vault vault, int objTypeId);
        PropertyDefAdmin GetPropertyDefAdmin(Vault vault, int propertyDefId);
        WorkflowAdmin GetWorkflowAdmin(Vault vault, int workflowId);
        WorkflowsAdmin GetWorkflowsAdmin(Vault vault);
        StateAdmin GetStateAdmin(Vault vault, int stateId);

        UserAccount GetUser(Vault vault, int userId);
        UserGroupAdmin GetUserGroupAdmin(Vault vault, int groupId);
        /// <summary>
        /// Login accounts are looked up by a user ID together with an account name.
        /// </summary>
        LoginAccount GetLogin(Vault vault, int userId, string accountName);
    }
}
