using System;
using System.Linq;
using System.Reflection;
using System.Security.Policy;

namespace SolviVio
{
    /// <summary>
    /// An assembly proxy class for managing diffrently compiled v21.3 and v25.6 assemblies referenced in version dependet projects.
    /// The class is accesible from both projects (v21.3 & v25.6).
    /// </summary>
    public class AssemblyProxy : MarshalByRefObject
    {
        /// <summary>
        /// Probing loads are on here, because this proxy runs inside a throwaway domain that is
        /// unloaded afterwards.
        /// </summary>
        private AssemblyLocator locator = new AssemblyLocator(true);
        /// <summary>
        /// Empty constructor for version 21.3.
        /// </summary>
        public AssemblyProxy()
        {
        }

        /// <summary>
        /// Method to check if a requested assembly implements a given interface.
        /// </summary>
        /// <param name="assemblyPath">Path of the requested assembly.</param>
        /// <param name="moduleTypeInterface">Interface name to check for.</param>
        /// <returns>True if interface is implemented else false.</returns>
        public bool AssemblyImplementsInterface(string assemblyPath, string moduleTypeInterface)
        {
            try
            {
                // The resolver is attached only for the duration of this check, and the finally
                // block always detaches it, even when loading throws.
                AppDomain.CurrentDomain.AssemblyResolve += locator.CurrentDomain_AssemblyResolve;
                // The assembly is loaded into the domain this proxy lives in, which the loader
                // creates for probing and unloads later.
                Assembly a = Assembly.LoadFrom(assemblyPath);
                if (a == null)
                    return false;

                // Only types that load are checked, so an assembly whose other types fail to load
                // can still be found.
                foreach (Type type in Common.MFUtils.GetLoadableTypes(a))
                {
                    // GetInterface matches by name, so a type implementing any interface called
                    // moduleTypeInterface counts, whatever its namespace.
                    if (type.GetInterface(moduleTypeInterface) != null)
                        return true;
                }

                return false;
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= locator.CurrentDomain_AssemblyResolve;
            }
        }
    }
}
