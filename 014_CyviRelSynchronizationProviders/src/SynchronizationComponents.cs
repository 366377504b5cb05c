namespace CyviRel.SynchronizationProviders
{
    using System.Runtime.InteropServices;

    /// <summary>
    ///     Defines the various types of mechanisms M-Files can use to resolve the
    ///     contents of an AD group that is granted access to an M-Files vault.
    /// </summary>
    [Guid("FF8AE9D3-AE2B-5ECC-801F-B81382A2EF03")]
    [ComVisible(true)]
    public enum GroupImportMode
    {
        /// <summary>
        /// First member, so it has value 0 and is the default for an unset field. Values 1 and 2
        /// follow.
        /// </summary>
        ExternalGroupImportModeUndefined,
        ExternalGroupImportModeDirectUsersOnly,
        /// <summary>
        /// Also includes users reached through groups nested inside the group.
        /// </summary>
        ExternalGroupImportModeDirectAndNestedUsers,
        // Other names callers use for the members above.
        Children = ExternalGroupImportModeDirectUsersOnly,
        ImportGroupsRecursively = ExternalGroupImportModeDirectAndNestedUsers,
        IncludeNestedGroups = ExternalGroupImportModeDirectAndNestedUsers,
        PreserveGroupHierarchy = ExternalGroupImportModeDirectAndNestedUsers,
        Recursive = ExternalGroupImportModeDirectAndNestedUsers
    }

    /// <summary>
    /// These GUIDs are the COM identities. Changing a GUID or the order of members breaks existing
    /// COM callers.
    /// </summary>
    [Guid("42BE0F76-B120-5AC2-A862-B2CB0F96343C")]
    [ComVisible(true)]
    public interface ISynchronization
    {
        /// Gets the domains in this organization.
        ISynchronizationStringList GetAllDomains(ISynchronizationStringDictionary pluginConfiguration);

        /// Gets the organizational units in the given domain.
        ISynchronizationStringList GetOrganizationalUnits(ISynchronizationStringDictionary pluginConfiguration,
            string domain);

        /// Gets the groups in the given domain.
        ISynchronizationStringList GetGroups(ISynchronizationStringDictionary pluginConfiguration, string domain,
            int maxCount, out bool maxGroupCountExceeded);

        /// Gets the members for the specified group.
        ISynchronizationStringList GetGroupMembers(ISynchronizationStringDictionary pluginConfiguration,
            string groupNameWithDomain, int maxCount, GroupImportMode importMode);

        /// Gets the full name and email address for the specified user.
        void GetFullNameAndEmailFromDomain(ISynchronizationStringDictionary pluginConfiguration, string domain,
            string accountName, out string email, out string fullName);
    }

    [Guid("7F57C32E-B5C1-577B-9380-8E8825EADDC4")]
    [ComVisible(true)]
    public interface ISynchronizationPluginBridge
    {
        /// <summary>
        /// Available only after Load has been called.
        /// </summary>
        ISynchronization Synchronization { get; }

        /// <summary>
        /// Loads the plug-in named by assemblyName. Close releases it.
        /// </summary>
        void Load(string assemblyName);

        void Close();
    }

    [Guid("9487AE37-187C-5DD0-9987-7EDBD7E0DB3F")]
    [ComVisible(true)]
    public interface ISynchronizationStringDictionary
    {
        int Count { get; }
        string this[string key] { get; set; }
        ISynchronizationStringList Keys { get; }
        void Add(string key, string value);
        void Clear();
        bool Contains(string key);
        void Remove(string key);
    }

    [Guid("2A3F816E-C359-5C76-B142-0A0F1EBA3496")]
    [ComVisible(true)]
    public interface ISynchronizationStringList
    {
        int Count { get; }
        string this[int index] { get; set; }
        void Add(string value);
        void Insert(int index, string value);
        void Clear();
        void RemoveAt(int index);
    }
}
