namespace SolviVio.Module
{
    using MFilesAPI;
    using System.Collections.Generic;

    /// <summary>
    /// Provides module loading mechanism.
    /// </summary>
    public interface IModuleLoader
    {
        /// <summary>
        /// Find and load all modules from the vault.
        /// </summary>
        /// <param name="vault">Vault.</param>
        /// <param name="initializeModules">Initialize modules.</param>
        /// <param name="disableInfoMessageLogging">should be set false when called from front end</param>
        /// <param name="throwExceptions">Module loader process should stop on exceptions.</param>
        /// <returns>Loaded modules.</returns>
        IEnumerable<IModule> LoadModules(Vault vault, bool initializeModules = true, bool disableInfoMessageLogging = true, bool throwExceptions = false);

        /// <summary>
        /// Load certain type module.
        /// </summary>
        /// <param name="moduleType">Module type.</param>
        /// <param name="vault">Vault.</param>
        /// <param name="initializeModule">Initialize module.</param>
        /// <param name="disableInfoMessageLogging">should be set false when called from front end</param>
        /// <param name="throwExceptions">Module loader process should stop on exceptions.</param>
        /// <returns>Loaded module</returns>
        IModule LoadModule(System.Type moduleType, Vault vault, bool initializeModule = true, bool disableInfoMessageLogging = true, bool throwExceptions = false);
    }
}
