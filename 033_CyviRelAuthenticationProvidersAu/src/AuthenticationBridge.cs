/*
 * Supplies a COM-visible pair of client and server authentication roles, either the built-in core
 * implementations or the types found by reflection in a named DLL beside this assembly. Load fills
 * both role fields together, so ClientRole and ServerRole stay null until it has succeeded once.
 * Close does not release the roles and only forces garbage collection and finalization.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CyviRel.AuthenticationProviders.Core;

namespace CyviRel.AuthenticationProviders.AuthenticationBridges
{
    [ComVisible(true)]
    [Guid("2EBBF600-6FB9-553B-B740-F088A78BABA5")]
	public class AuthenticationBridge : IAuthenticationPluginBridge
	{
        private IClientAuthentication m_clientRole;

        private IServerAuthentication m_serverRole;

        public void Load(string assemblyName)
        {
            // A null or empty name selects the built-in core providers instead of loading any
            // file.
            if (string.IsNullOrEmpty(assemblyName))
            {
                // Use default provider
                m_clientRole = new ClientAuthenticationCore();
                m_serverRole = new ServerAuthenticationCore();
            }
            else
            {
                // Only letters, digits and dots pass, so the name cannot carry path separators;
                // for example "My.Provider" loads My.Provider.dll from this assembly's own
                // directory.
                if (!Regex.IsMatch(assemblyName, @"^[a-zA-Z0-9.]+$"))
                {
                    throw new ArgumentException();
                }

                FileInfo fileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
                Assembly externalAssembly = Assembly.LoadFrom(Path.Combine(fileInfo.DirectoryName, assemblyName + ".dll"));
                // Single throws unless exactly one exported or internal type implements the
                // interface, and the chosen type needs a public parameterless constructor.
                IClientAuthentication clientRole = (IClientAuthentication)externalAssembly
                        .GetTypes()
                        .Single(t => typeof(IClientAuthentication).IsAssignableFrom(t))
                        .GetConstructor(Type.EmptyTypes)
                        .Invoke(null);
                IServerAuthentication serverRole = (IServerAuthentication)externalAssembly
                        .GetTypes()
                        .Single(t => typeof(IServerAuthentication).IsAssignableFrom(t))
                        .GetConstructor(Type.EmptyTypes)
                        .Invoke(null);
                // Both fields are assigned only after both roles were built, so a failure above
                // keeps the previously loaded pair intact.
                m_clientRole = clientRole;
                m_serverRole = serverRole;
            }
        }

        public uint HostProcessID
        {
            get
            {
                return (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            }
        }

        public IClientAuthentication ClientRole
        {
            get
            {
                return m_clientRole;
            }
        }

        public IServerAuthentication ServerRole
        {
            get
            {
                return m_serverRole;
            }
        }

        public void Close()
        {
			try
			{
				// Note: We must not release the interface here; the IClientAuthentication and IServerAuthentication interfaces
				// may not be initialized (because they are not necessarily in use), and C# lets you call Release on an
				// uninilialized COM reference, which causes an AccessViolationException out of the blue.

				// The next best thing we can do is an eager garbage collection...
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers();
				// The second pass collects objects whose finalizers ran during the first wait.
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers();
			}
			catch (Exception e)
			{
				// The rethrown exception carries only the text of the inner exception when there
				// is one.
				throw new Exception(e.InnerException != null ? e.InnerException.ToString() : e.ToString());
			}
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string assemblyName = args.Name.Substring(0, args.Name.IndexOf(','));

            string dependentAssemblyFilename = Path.Combine(assemblyFolder, assemblyName + ".dll");

            if (System.IO.File.Exists(dependentAssemblyFilename))
            {
                return Assembly.LoadFrom(dependentAssemblyFilename);
            }

            // If no such file exists, a request for this assembly's own full name still resolves
            // to itself.
            if (Assembly.GetExecutingAssembly().FullName == args.Name) return Assembly.GetExecutingAssembly();

            return null;
        }
    }
}
