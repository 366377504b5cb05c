using System;

namespace CyviRel.Extensibility.Applications
{
    /// <summary>
    /// A class providing details of an extension.
    /// </summary>
    [Serializable]
    public class ExtensionInfo
    {
        /// <summary>
        /// The class name of the extension including the namespace.
        /// </summary>
        public string ExtensionType { get; }

        /// <summary>
        /// The GUID identifying the extension instance.
        /// </summary>
        public string InstanceId { get; }

        /// <summary>
        /// A human-readable name for the extension.
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// A human-readable description for the extension.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// The alias for calling extension methods, extracted from the class name.
        /// </summary>
        public string Alias { get; }

        /// <summary>
        /// Constructs an object containing the provided information.
        /// </summary>
        /// <param name="extensionType"></param>
        /// <param name="instanceId"></param>
        public ExtensionInfo(
            string extensionType,
            string instanceId,
            string displayName,
            string description,
            string alias
        )
        {
            // Values are stored exactly as given, with no null or format check. InstanceId stays a
            // string and is not parsed as a GUID. The get-only properties are set only here, so an
            // instance never changes after construction.
            ExtensionType = extensionType;
            InstanceId = instanceId;
            DisplayName = displayName;
            Description = description;
            Alias = alias;
        }
    }

    /// <summary>
    /// A class providing details of an extension for an integration point.
    /// </summary>
    [Serializable]
    public class ApplicationExtensionInfo
    {
        /// <summary>
        /// The class name of the extension including namespace, the GUID identifying the instance and the display name.
        /// </summary>
        public ExtensionInfo ExtensionInfo { get; }

        /// <summary>
        /// The GUID identifying the application extensibility code handling the extension, and the alias of the extensions container class.
        /// </summary>
        public ApplicationInfo ApplicationInfo { get; }

        /// <summary>
        /// Constructs an object containing the provided information.
        /// </summary>
        /// <param name="extensionInfo">Extension information.</param>
        /// <param name="applicationInfo">Application information.</param>
        public ApplicationExtensionInfo(ExtensionInfo extensionInfo, ApplicationInfo applicationInfo)
        {
            // Both objects are stored by reference. ApplicationInfo must be serializable as well
            // for this class to serialize.
            this.ExtensionInfo = extensionInfo;
            this.ApplicationInfo = applicationInfo;
        }
    }
}
