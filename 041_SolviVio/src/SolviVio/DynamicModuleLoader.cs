using SolviVio.Common;
using SolviVio.Module;
using SolviVio.Resources;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Policy;

namespace SolviVio
{
    /// <summary>
    /// Dynamic module loader for probing modules from a defined assembly folder.
    /// </summary>
    public class DynamicModuleLoader :
        IModuleLoader
    {
        #region Constructors
        /// <summary>
        /// Constructor for <see cref="DynamicModuleLoader"/>.
        /// </summary>
        /// <param name="manager">Module manager providing event source for the event logger and filtering rule.</param>
        /// <param name="assemblyFolder">Assembly folder for dynamic module probing</param>
        /// <param name="mainAssembly">Main assembly which need to be loaded as a module.</param>
        public DynamicModuleLoader(IModuleManager manager, string assemblyFolder, Assembly mainAssembly)
        {
            this.assemblyFolder = assemblyFolder;
            this.manager = manager;
            this.mainAssembly = mainAssembly;

            // Probing loads start off. They are switched on only while a found module file is
            // loaded, and switched off again when loading ends.
            locator = new AssemblyLocator(false);
        }
        #endregion Constructors

        #region Methods

        /// <summary>
        /// Method for loading modules in default assembly folder and from defined static files.
        /// </summary>
        /// <param name="vault">Vault in which context modules are loaded.</param>
        /// <param name="initializeModules">Flag is used for vote for initializing probed modules.</param>
        /// <param name="disableInfoMessageLogging">Flag is used for enabling info messages on Event Log about loaded modules.</param>
        /// <param name="throwExceptions">Flag to decide should the initialization throw exceptions on errors.</param>
        /// <returns>Modules.</returns>
        public virtual IEnumerable<IModule> LoadModules(Vault vault, bool initializeModules = true, bool disableInfoMessageLogging = true, bool throwExceptions = false)
        {
            List<IModule> modules = new List<IModule>();

            try
            {
                // The resolver stays attached only while modules are created. It is detached in
                // the finally block, so module initialisation below runs without it.
                AppDomain.CurrentDomain.AssemblyResolve += locator.CurrentDomain_AssemblyResolve;

                // read main assembly

                modules.AddRange(this.CreateModulesFromAssembly(Assembly.GetExecutingAssembly()));
                // GetEntryAssembly can return null when there is no managed entry point, and
                // CreateModulesFromAssembly then returns an empty list. If the entry assembly is
                // the same as the executing or main assembly, the same modules are created again.
                modules.AddRange(this.CreateModulesFromAssembly(Assembly.GetEntryAssembly()));

                if (this.mainAssembly != null)
                {
                    modules.AddRange(this.CreateModulesFromAssembly(this.mainAssembly));
                }

                // background operations assembly folder read
                // let's use the executing assembly's path and the defined folder from this
                string bgPath = Assembly.GetExecutingAssembly().Location;
                // The module folder is resolved relative to this framework's assembly location,
                // not the current directory.
                bgPath = Path.Combine(Path.GetDirectoryName(bgPath), this.assemblyFolder);

                if (Directory.Exists(bgPath))
                {
                    this.ProbeDirectory(bgPath, modules);
                }
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= locator.CurrentDomain_AssemblyResolve;
                // Resetting the flag here keeps probing loads from staying on after an exception
                // thrown halfway through probing.
                locator.AllowLoadingAssembliesForProbing = false;
            }

            if (initializeModules)
            {
                foreach (IModule module in modules)
                {
                    // InitializeModule sets the manager again, so this assignment matters only to
                    // subclasses that override InitializeModule.
                    module.ModuleManager = manager;
                    InitializeModule(vault, module, throwExceptions);
                }
            }

            if (!disableInfoMessageLogging)
                LogLoadedModules(modules);

            return modules;
        }

        /// <summary>
        /// If info message logging has been enabled this private methods returns the object
        /// count of loaded modules from dynamic module loader.
        /// </summary>
        /// <param name="modules"></param>
        private void LogLoadedModules(List<IModule> modules)
        {
            string message = String.Format(TextResources.ModulesLoadedByVAFMessage, modules.Count);
            message += Environment.NewLine;

            foreach (IModule module in modules)
            {
                message += Environment.NewLine
                           + module.GetModuleName() + " (" + module.GetConfigKey() + ")";
            }

            SysUtils.ReportInfoToEventLog(this.manager.EventSourceIdentifier, message);
        }


        private bool AssemblyImplementsIModule(AssemblyProxy proxy, string assemblyFile)
        {
            bool result = false;

            try
            {   
                // The check runs in the separate probing domain, so files that are not modules are
                // never loaded into this domain.
                result = proxy.AssemblyImplementsInterface(assemblyFile, "IModule");
            }
            catch (Exception ex)
            {
                // MFilesAPI, etc. DLLs from the bin folder are try to load as modules -> throws and exception (if present in the dll's current folder).
                string msg = System.String.Format(TextResources.AssemblyProbingException, assemblyFile);
                SolviVio.Common.SysUtils.ReportErrorToEventLog(this.manager.EventSourceIdentifier, msg, ex);
            }

            return result;
        }

        /// <summary>
        /// Single module loader.
        /// </summary>
        /// <param name="moduleType">Module type to be loaded.</param>
        /// <param name="vault">Vault in which context module is loaded</param>
        /// <param name="initializeModule">Vote for module initialization.</param>
        /// <param name="disableInfoMessageLogging">Vote for enabling info message logging.</param>
        /// <param name="throwExceptions">Flag to decide should the initialization throw exceptions on errors.</param>
        /// <returns>Loaded module.</returns>
        public virtual IModule LoadModule(Type moduleType, Vault vault, bool initializeModule = true, bool disableInfoMessageLogging = true, bool throwExceptions = false)
        {
            IModule module = LoadSingleModule(moduleType);

            if (module != null)
            {
                if (initializeModule)
                    InitializeModule(vault, module, throwExceptions);

                if (!disableInfoMessageLogging)
                {
                    string message = String.Format(TextResources.ModulesLoadedByVAFMessage, 1);
                    message = message + " " +
                        module.GetModuleName() + " (" + module.GetConfigKey() + "). ";
                    SysUtils.ReportInfoToEventLog(manager.EventSourceIdentifier, message);
                }
            }

            return module;
        }

        /// <summary>
        /// Loads a specific module if there is said module in the given assembly folder.
        /// </summary>
        /// <param name="moduleType">Module's <see cref="Type"/> to look for.</param>
        /// <returns></returns>
        private IModule LoadSingleModule(Type moduleType)
        {
            IModule module = null;
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += locator.CurrentDomain_AssemblyResolve;

                // read main assembly
                module = this.CreateModuleFromAssembly(moduleType, Assembly.GetExecutingAssembly());
                if (module == null)
                    module = this.CreateModuleFromAssembly(moduleType, Assembly.GetEntryAssembly());

                if (module == null && this.mainAssembly != null)
                {
                    module = this.CreateModuleFromAssembly(moduleType, this.mainAssembly);
                }

                // background operations assembly folder read
                // let's use the executing assembly's path and the defined folder from this
                if (module == null)
                {
                    // GetDirectoryName can return null or empty for a location that has no
                    // directory part, and probing is skipped in that case.
                    string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (!String.IsNullOrWhiteSpace(path))
                    {
                        string bgPath = Path.Combine(path, this.assemblyFolder);

                        if (Directory.Exists(bgPath))
                        {
                            ProbeDirectory(bgPath, moduleType, out module);
                        }
                    }
                }
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= locator.CurrentDomain_AssemblyResolve;
                locator.AllowLoadingAssembliesForProbing = false;
            }

            return module;
        }

        /// <summary>
        /// Probes the given directory for the module.
        /// </summary>
        /// <param name="assemblyDirectory">Assemblies in which to find the module.</param>
        /// <param name="moduleType">Module type for probing or null.</param>
        /// <param name="module">module type as out parameter or null.</param>

        private void ProbeDirectory(string assemblyDirectory, Type moduleType, out IModule module)
        {
            module = null;
            AppDomain assemblyProbingDomain = null;
            try
            {
                HashSet<string> dllNames = new HashSet<string>();

                AppDomainSetup setup = new AppDomainSetup
                {
                    ApplicationBase = Environment.CurrentDirectory
                };

                Evidence evidence = AppDomain.CurrentDomain.Evidence;

                // Candidate files are inspected in a temporary domain that is always unloaded in
                // the finally block, which releases the assemblies loaded there.
                assemblyProbingDomain = AppDomain.CreateDomain("ProbingDomain", evidence, setup);

                Type proxyType = typeof(AssemblyProxy);            

                // The proxy assembly is found by the full location of the framework dll, so it
                // does not depend on the current directory.
                AssemblyProxy assemblyProxy = assemblyProbingDomain.CreateInstanceFromAndUnwrap(proxyType.Assembly.Location, proxyType.FullName) as AssemblyProxy;

                // Subfolders are searched too, so the same assembly can be found twice; the
                // full-name set below keeps only the first copy.
                IEnumerable<string> files = Directory.EnumerateFiles(assemblyDirectory, "*.dll", SearchOption.AllDirectories);

                foreach (string assemblyFile in files)
                {
                    if (this.AssemblyImplementsIModule(assemblyProxy, assemblyFile))
                    {
                        // Probing loads are switched on before the real load, so dependencies that
                        // differ only in version can be resolved for the module.
                        locator.AllowLoadingAssembliesForProbing = true;

                        // A module file found here is loaded into the current domain and stays
                        // loaded, whether or not it holds the wanted type.
                        Assembly assembly = Assembly.LoadFrom(assemblyFile);

                        if (!dllNames.Contains(assembly.GetName().FullName))
                        {
                            dllNames.Add(assembly.GetName().FullName);
                            module = this.CreateModuleFromAssembly(moduleType, assembly);

                            // The search stops at the first assembly that yields the requested
                            // type and is allowed by the manager.
                            if (module != null)
                                break;
                        }
                        else
                        {
                            SolviVio.Common.SysUtils.ReportToEventLog(this.manager.EventSourceIdentifier, System.String.Format(TextResources.MultipleInstancesOfAssemblyFoundFromFolderException, assemblyDirectory, assembly.GetName().FullName), EventLogEntryType.Warning);
                        }

                    }

                }
            }
            catch (Exception e)
            {
                // Any failure while setting up or scanning is logged and not rethrown, and modules
                // found before the failure are kept.
                SolviVio.Common.SysUtils.ReportErrorToEventLog(this.manager.EventSourceIdentifier, TextResources.ModuleLoadingException, e);
            }
            finally
            {
                if (assemblyProbingDomain != null)
                {
                    AppDomain.Unload(assemblyProbingDomain);
                }
            }
        }

        /// <summary>
        /// Finds the modules and initializes them by the given order.
        /// </summary>
        /// <param name="assemblyDirectory">Assemblies in which to find the module.</param>
        /// <param name="modules">List of modules to append the results.</param>
        private void ProbeDirectory(string assemblyDirectory, List<IModule> modules)
        {
            AppDomain assemblyProbingDomain = null;

            try
            {
                HashSet<string> dllNames = new HashSet<string>();

                AppDomainSetup setup = new AppDomainSetup
                {
                    ApplicationBase = Environment.CurrentDirectory
                };

                Evidence evidence = AppDomain.CurrentDomain.Evidence;

                assemblyProbingDomain = AppDomain.CreateDomain("ProbingDomain", evidence, setup);

                Type proxyType = typeof(AssemblyProxy);

                AssemblyProxy assemblyProxy = assemblyProbingDomain.CreateInstanceFromAndUnwrap(proxyType.Assembly.Location, proxyType.FullName) as AssemblyProxy;

                IEnumerable<string> files = Directory.EnumerateFiles(assemblyDirectory, "*.dll", SearchOption.AllDirectories);

                foreach (string assemblyFile in files)
                {
                    if (this.AssemblyImplementsIModule(assemblyProxy, assemblyFile))
                    {
                        locator.AllowLoadingAssembliesForProbing = true;

                        Assembly assembly = Assembly.LoadFrom(assemblyFile);

                        if (!dllNames.Contains(assembly.GetName().FullName))
                        {

                            dllNames.Add(assembly.GetName().FullName);
                            // The order of the modules follows the order in which the files are
                            // enumerated; no other ordering is applied.
                            modules.AddRange(this.CreateModulesFromAssembly(assembly));

                        }
                        else
                        {
                            SolviVio.Common.SysUtils.ReportToEventLog(this.manager.EventSourceIdentifier, System.String.Format(TextResources.MultipleInstancesOfAssemblyFoundFromFolderException, assemblyDirectory, assembly.GetName().FullName), EventLogEntryType.Warning);


                        }
                    }

                }
            }
            catch (Exception e)
            {
                SolviVio.Common.SysUtils.ReportErrorToEventLog(this.manager.EventSourceIdentifier, TextResources.ModuleLoadingException, e);
            }
            finally
            {
                if (assemblyProbingDomain != null)
                {
                    AppDomain.Unload(assemblyProbingDomain);
                }

            }
        }

        /// <summary>
        /// Given module is comfigured against the given vault context.
        /// At this point any exception thrown from the module will end up in the event logger.            
        /// </summary>
        /// <param name="vault">Vault for which the module is configured to.</param>
        /// <param name="module">Module to be configured.</param>
        /// <param name="throwExceptions">Flag to decide should the initialization throw exceptions on errors.</param>
        protected virtual void InitializeModule(Vault vault, IModule module, bool throwExceptions)
        {
            module.ModuleManager = manager;
            try
            {
                // find the module and initialize instance of it
                module.LoadConfiguration(vault);
            }
            catch (Exception ex)
            {
                string errMsg = String.Format(TextResources.ModuleConfigurationLoadingFailedException,
                    module.GetConfigKey(),
                    module.AssemblyName
                );
                SysUtils.ReportErrorToEventLog(
                    manager.EventSourceIdentifier,
                    errMsg,
                    ex
                );
                // Configuration is unloaded before any rethrow, so a failed module is left without
                // a partial configuration either way.
                module.UnloadConfiguration();
                if (throwExceptions)
                    throw;
            }
        }

        /// <summary>
        /// Creates all modules for a single assembly and returns with a list.
        /// </summary>
        /// <param name="assembly">Assembly from which modules are derived.</param>
        /// <returns>An instance list of modules.</returns>
        protected virtual IEnumerable<IModule> CreateModulesFromAssembly(Assembly assembly)
        {
            List<IModule> modules = new List<IModule>();

            if (assembly == null)
                return modules;

            Type moduleInterfaceType = typeof(IModule);

            // Go through all the types in this assembly.
            foreach (Type type in assembly.GetLoadableTypes())
            {
                // If the types is a class, can be cast to a IModule, and is not abstract, create instance and attach
                if (moduleInterfaceType.IsAssignableFrom(type) && type.IsClass && type.IsAbstract == false)
                {
                    // Create the module intstance
                    IModule module = Activator.CreateInstance(type) as IModule;
                    // Set name and add to list.
                    module.AssemblyName = assembly.FullName;

                    // The manager sees each module after AssemblyName is set, so its filter can
                    // decide by assembly as well as by type.
                    if (manager.AllowLoadOfModule(module))
                        modules.Add(module);
                }
            }

            return modules;
        }

        /// <summary>
        /// Creates a module from a single assembly.
        /// </summary>
        /// <param name="moduleType">The module's type to look for.</param>
        /// <param name="assembly">Assembly from which module is derived.</param>
        /// <returns>A single module.</returns>
        protected virtual IModule CreateModuleFromAssembly(Type moduleType, Assembly assembly)
        {
            if (assembly == null)
                return null;

            Type moduleInterfaceType = typeof(IModule);

            // Go through all the types in this assembly.
            Type type = assembly.GetLoadableTypes().FirstOrDefault(m => m.Equals(moduleType));

            // If the types is a class, can be cast to a IModule, and is not abstract, create instance and attach
            if (type != null && moduleInterfaceType.IsAssignableFrom(type) && type.IsClass && type.IsAbstract == false)
            {
                // Create the module intstance
                IModule module = Activator.CreateInstance(type) as IModule;
                // Set name and add to list.

                if (module != null)
                {
                    module.AssemblyName = assembly.FullName;

                    if (manager.AllowLoadOfModule(module))
                        return module;
                }

            }

            return null;
        }
        #endregion Methods

        #region Attributes

        /// <summary>
        /// Contains the reference to module manager.
        /// </summary>
        protected IModuleManager manager;

        /// <summary>
        /// Main assembly which can be defined e.g in <see cref="BackgroundOperationsModuleManager"/> for probing.
        /// </summary>
        protected Assembly mainAssembly;

        /// <summary>
        /// Refers to current <see cref="AssemblyLocator"/>
        /// </summary>
        protected AssemblyLocator locator;

        /// <summary>
        /// Refers to current assembly folder
        /// </summary>
        protected string assemblyFolder = "";

        #endregion Attributes
    }
}
