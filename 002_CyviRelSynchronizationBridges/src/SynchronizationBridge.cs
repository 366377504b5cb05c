/*
 * Loads a plugin assembly by name from the install directory registered for this assembly's
 * version, creates the single type in it that implements ISynchronization, and exposes that
 * instance through Synchronization. Synchronization stays null until a Load call succeeds. Load
 * failures are written to the Windows event log and rethrown. Close runs two garbage collection
 * and finalizer passes and rethrows any failure as a plain Exception carrying the text.
 */
using CyviRel.Common;
using CyviRel.SynchronizationProviders;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CyviRel.SynchronizationBridges
{
    /// <summary>
    /// Bridge to custom synchronization plugin.
    /// </summary>
    [Guid("5E6C0B11-5A3A-54AC-B7F8-5CB3B661A8E5")]
    [ComVisible(true)]
    public class SynchronizationBridge :ISynchronizationPluginBridge
    {
        /// <summary>
        /// The synchronization object.
        /// </summary>
        private ISynchronization m_synchronization;

        /// <summary>
        /// The synchronization object.
        /// </summary>
        public ISynchronization Synchronization
        {
            get
            {
                // Returns null until Load completes without throwing.
                return this.m_synchronization;
            }
        }

        #region ISynchronizationPluginBridge Members

        /// <summary>
        /// Initializes the bridge.
        /// </summary>
        /// <param name="assemblyName"></param>
        /// <exception cref="System.ArgumentException"></exception>
        public void Load(string assemblyName)
        {
            EventLog el = new EventLog();
            el.Source = "M-Files";
            
            try
            {
                if (!string.IsNullOrEmpty(assemblyName))
                {
                    //- Load actual plugin.
                    

                    string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();  
                    string path = string.Format(@"Software\Motive\M-Files\{0}", version); 
                    // InstallDir is read from the 64-bit view of HKEY_LOCAL_MACHINE and is cast to
                    // string below.
                    object dir = RegistryHelper.ReadRegValue(
                        RegistryHelper.HKEY_LOCAL_MACHINE, 
                        RegistryHelper.enumRegistryAccessFlags.Registry64Bit,  
                        path, 
                        "InstallDir").GetValue(); 
                    string rel = @"Bin\anycpu";
                    // For assemblyName "Sync", this gives <InstallDir>\Bin\anycpu\Sync.dll.
                    string dllPath = Path.Combine((string)dir, rel, string.Concat(assemblyName, ".dll"));

                    // Single throws if the assembly has zero matching types or more than one, and
                    // the catch below logs that error.
                    Type pluginType = Assembly.LoadFrom(dllPath).GetTypes().Where(t => typeof(ISynchronization).IsAssignableFrom(t)).Single();
                    // The plugin type must have a public parameterless constructor.
                    ISynchronization synchronization = (ISynchronization)pluginType.GetConstructor(Type.EmptyTypes).Invoke(null);

                    // The field is set only after construction succeeds, so a failed Load leaves
                    // the earlier value in place.
                    this.m_synchronization = synchronization;
                }
                else
                {
                    el.WriteEntry("The plugin name is empty or not valid.", EventLogEntryType.Error, 4);
                    throw new ArgumentException();
                }
            }
            catch (Exception ex)
            {
                el.WriteEntry("Error while loading \"" + assemblyName + "\": " + ex, EventLogEntryType.Error, 4);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Closes the bridge.
        /// </summary>
        public void Close()
        {
            try
            {
                GC.Collect();//- In some programs it's not enough to call GC.Collect() before GC.WaitForPendingFinalizers().
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch(Exception ex)
            {
                throw new Exception(ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString()); //- Otherwsie the underlying exception cannot be read in the parent app domain.
            }
        }

        #endregion
    }
}
