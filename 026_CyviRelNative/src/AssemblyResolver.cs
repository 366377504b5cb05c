using System;
using System.IO;
using System.Reflection;

namespace CyviRel.Native
{
    /// <summary>
    /// Resolves the assemblies this library depends on from the folder it was loaded from, which
    /// the hosting process does not probe.
    /// </summary>
    public class AssemblyResolver
    {
        public AssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var folder = Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
            var name = new AssemblyName(args.Name).Name;
            var path = Path.Combine(folder, name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}
