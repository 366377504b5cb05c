namespace SolviVio.Common
{
    using MFilesAPI;
    using System.Collections.Generic;

    /// <summary>
    /// Event context interface.
    /// </summary>
    public interface IEventHandlerEnvironment : IEnvironment
    {
        /// <summary>
        /// Event type.
        /// </summary>
        MFEventHandlerType EventType { get; }

        /// <summary>
        /// Property values.
        /// </summary>
        PropertyValues PropertyValues { get; }

        /// <summary>
        /// Input params.
        /// </summary>
        List<string> InputParams { get; }

        /// <summary>
        /// Event is raised for an object.
        /// </summary>
        bool IsObjectEvent { get; }

        /// <summary>
        /// Event is raised for a record object.
        /// </summary>
        bool IsRecordObject { get; }

        /// <summary>
        /// Event is raised for a template object.
        /// </summary>
        bool IsTemplateObject { get; }
    }
}
