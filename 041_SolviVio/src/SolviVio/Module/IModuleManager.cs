using SolviVio.AppTasks;
using SolviVio.Common.ApplicationTaskQueue;
using MFilesAPI;

namespace SolviVio.Module
{
    /// <summary>
    /// Defines a module manager.
    /// </summary>
    public interface IModuleManager : IVaultApplication
    {
        /// <summary>
        /// Get named module instance.
        /// </summary>
        /// <param name="moduleName">Module name.</param>
        /// <returns></returns>
        IModule GetModule(string moduleName);

        /// <summary>
        /// Module loader.
        /// </summary>
        IModuleLoader ModuleLoader { get; }

        /// <summary>
        /// Should the module manager load a certain module.
        /// </summary>
        /// <param name="module">Module.</param>
        /// <returns>True</returns>
        bool AllowLoadOfModule(IModule module);

        /// <summary>
        /// Task queue manager.
        /// </summary>
        TaskQueueManager TaskQueueManager { get; }

        /// <summary>
        /// Task processing manager.
        /// </summary>
        TaskManager TaskManager { get; }

        /// <summary>
        /// Whether modules are in error.
        /// </summary>
        bool ModulesInError { get; }
    }
}
