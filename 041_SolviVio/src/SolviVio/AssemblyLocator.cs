using System;
using System.Linq;
using System.IO;
using System.Reflection;

namespace SolviVio
{
    /// <summary>
    /// A class to resolve references between diffrent modules.
    /// </summary>
    public class AssemblyLocator
    {
        public bool AllowLoadingAssembliesForProbing { get; set; }

        /// <summary>
        /// Default constructor of AssemblyLocator-class.
        /// </summary>
        /// <param name="allowLoadingAssembliesForProbing">Setting this value to True allows the loading of assemblies in the given directory.</param>
        public AssemblyLocator(bool allowLoadingAssembliesForProbing)
        {
            this.AllowLoadingAssembliesForProbing = allowLoadingAssembliesForProbing;
        }

        /// <summary>
        /// A method to resolve references between diffrent assemblies.
        /// </summary>
        /// <param name="sender">The sender of an event.</param>
        /// <param name="args">Arguments for resolving the file or assembly.</param>
        /// <returns>Assembly if found or else null</returns>
        public virtual Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            AssemblyName assemblyName = new AssemblyName(args.Name);

            foreach (Assembly a in assemblies)
            {
                // An exact match on the full display name is preferred. Failing that, an already
                // loaded assembly that passes the compatibility check is accepted.
                if (a.GetName().ToString() == assemblyName.ToString())
                    return a;

                if (this.IsCompatibleAssembly(assemblyName, a))
                    return a;

            }

            // The fallback path is built from the folder this module was loaded from, not from the
            // process's current directory.
            string dllPath = Path.GetDirectoryName(typeof(AssemblyLocator).Assembly.Location);

            dllPath = Path.Combine(dllPath, assemblyName.Name + ".dll");

            if (File.Exists(dllPath))
            {
                if (AssemblyName.GetAssemblyName(dllPath).ToString() == assemblyName.ToString())
                    return Assembly.LoadFrom(dllPath);

                // Loading a file whose version differs from the request is allowed only while
                // probing is switched on. That load cannot be undone in this domain, even when the
                // compatibility check then fails.
                if (this.AllowLoadingAssembliesForProbing)
                {
                    Assembly tentativeAssembly = Assembly.LoadFrom(dllPath);
                    if (this.IsCompatibleAssembly(assemblyName, tentativeAssembly))
                        return tentativeAssembly;
                }

            }

            return null;
        }

        /// <summary>
        /// Checks if a given assembly is compatible with requested assembly.
        /// </summary>
        /// <param name="requestedAssembly">Name of the requested assembly</param>
        /// <param name="assemblyToCheck">Assembly to check for compatibility</param>
        /// <returns>True if assembly is compatible or else false.</returns>
        public virtual bool IsCompatibleAssembly(AssemblyName requestedAssembly, Assembly assemblyToCheck)
        {
            AssemblyName assemblyToCheckName = assemblyToCheck.GetName();
            // Name and public key token must both match before the version check runs. An unsigned
            // request has an empty token and matches only another unsigned assembly.
            if (assemblyToCheckName.Name == requestedAssembly.Name && assemblyToCheckName.GetPublicKeyToken().SequenceEqual(requestedAssembly.GetPublicKeyToken()))
            {
                foreach (Type type in Common.MFUtils.GetLoadableTypes(assemblyToCheck))
                {
                    // The candidate is asked through reflection, so its own copy of the resolver
                    // decides against its own version.
                    if (type.Name == "AssemblyVersionCompatibilityResolver")
                    {
                        MethodInfo method = type.GetMethod("IsAssemblyVersionCompatible");
                        if (method != null && method.IsStatic)
                        {
                            // The resolver must be a static method that takes one AssemblyName;
                            // any other signature makes Invoke throw.
                            bool isCompatible = (bool)method.Invoke(null, new object[] { requestedAssembly });
                            if (isCompatible)
                                return true;
                        }
                    }
                }

            }

            return false;
        }
    }
}
