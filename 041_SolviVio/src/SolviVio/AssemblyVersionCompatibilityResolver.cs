using System;
using System.Reflection;

namespace SolviVio
{
    /// <summary>
    /// A static class to provide assembly compatibility check based on assembly version.
    /// </summary>
    public static class AssemblyVersionCompatibilityResolver
    {
        /// <summary>
        /// Checks the given assembly name's version against the assembly version of this class
        /// to determine whether the required assembly is compatible with this one or not.
        ///
        /// This is done by checking if the ordered pair (major version, minor version) corresponding
        /// to this class is greater or equal of the same one corresponding to the requested assembly.
        /// If yes it is allowed to be used, else it is not.
        /// </summary>
        /// <param name="other">Name of the requested assembly</param>
        /// <returns>True if compatible, else false.</returns>
        public static bool IsAssemblyVersionCompatible(AssemblyName other)
        {
            // This is the version of the assembly the class itself lives in, so each copy of the
            // class answers for its own assembly.
            Version thisVersion= typeof(AssemblyVersionCompatibilityResolver).Assembly.GetName().Version;

            // Compatible only when this assembly's version is at least the requested one.
            // For example, 2.90 loaded against a request
            // for 2.86 passes, while a request for 2.91 fails.
            if (thisVersion.CompareTo(other.Version) >= 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
