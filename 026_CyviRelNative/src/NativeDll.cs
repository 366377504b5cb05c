using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CyviRel.Native
{
    /// <summary>
    /// Native C++ dynamic link library which implements support for certain functionality
    /// used by the Common Controls (Desktop / Web / Server).
    /// </summary>
    public sealed class NativeDll :
        System.Runtime.ConstrainedExecution.CriticalFinalizerObject,
        System.IDisposable
    {
#region Windows.h, Win32 API
        /// <summary>
        /// The directory of the loaded DLL is used when searching for its dependencies.
        /// https://learn.microsoft.com/en-us/windows/win32/api/libloaderapi/nf-libloaderapi-loadlibraryexa
        /// </summary>
        private const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;

        // If the function succeeds, the return value is the module handle.
        // If the function fails, the return value is NULL.
        [DllImport("kernel32.dll", ExactSpelling = false, CallingConvention = CallingConvention.StdCall,
            EntryPoint = "LoadLibraryExW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(
            string fileName,
            IntPtr reserved,
            uint flags
        );

        // If the function succeeds, the return value is nonzero.
        // If the function fails the return value is zero.
        [DllImport("kernel32.dll", ExactSpelling = false, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr libraryHandle);
#endregion Windows.h, Win32 API

        /// <summary>
        /// Loads the native dynamic link library from the installation's native binaries folder.
        /// </summary>
        public static NativeDll Load(string dllName)
        {
            // Builds InstallDir\bin\x64\name in a 64-bit process, or InstallDir\bin\x86\name in a
            // 32-bit one; for example, InstallDir\bin\x64\mfc140u.dll.
            return NativeDll.Load(new FileInfo(Path.Combine(NativeDll.GetNativeInstallationPath(), NativeDll.GetDllName(dllName))));
        }


        public static NativeDll Load(FileInfo dll)
        {
            var handle = System.IntPtr.Zero;
            try
            {
                // With this flag, the DLL's dependencies are searched for in the DLL's own folder
                // rather than the application folder. This only takes effect when the DLL is given
                // by full path.
                handle = LoadLibraryEx(dll.FullName, IntPtr.Zero, NativeDll.LOAD_WITH_ALTERED_SEARCH_PATH);
                if (handle == IntPtr.Zero)
                {
                    // The Win32Exception message constructor captures the last Win32 error, which
                    // SetLastError on the import preserves.
                    throw new System.ComponentModel.Win32Exception($"Failed to load DLL '{dll.FullName}'.");
                }
                var result = new NativeDll(handle);
                // Clearing the local hands ownership of the handle to the result, so the finally
                // block frees it only if creating the wrapper failed.
                handle = IntPtr.Zero;
                return result;
            }
            finally
            {
                if (handle != IntPtr.Zero)
                    FreeLibrary(handle);
            }
        }

        /// <summary>
        /// A constructor of the native dynamic link library so it can be loaded dynamically.
        /// </summary>
        /// <param name="libraryHandle"> A loaded library's handle. </param>
        private NativeDll(System.IntPtr libraryHandle)
        {
            this.LibraryHandle = libraryHandle;
        }

        /// <summary>
        /// A destructor of the native dynamic link library.
        /// </summary>
        ~NativeDll()
        {
            // The finalizer and Dispose share one flag, so the module is freed at most once
            // whichever runs first.
            if (!libraryFreed && this.LibraryHandle != System.IntPtr.Zero)
            {
                FreeLibrary(this.LibraryHandle);
                libraryFreed = true;
            }
        }

        /// <summary>
        /// <see cref="System.IDisposable"/> implementation.
        /// </summary>
        public void Dispose()
        {
            if (!libraryFreed && this.LibraryHandle != System.IntPtr.Zero)
            {
                FreeLibrary(this.LibraryHandle);
                libraryFreed = true;
            }
            // Once the handle is released, the critical finalizer has nothing left to do.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Get the native dynamic link library installation path.
        /// </summary>
        private static string GetNativeInstallationPath()
        {
            return NativeDll.GetInstallationNativeBinaries();
        }


        /// <summary>
        /// Just returns the given DLL name candidate. Don't append 32 or 64 number in the DLL file name.
        /// </summary>
        /// <param name="dllNameCandidate">Dll file name.</param>
        /// <returns>The given name.</returns>
        private static string GetDllName(string dllNameCandidate)
        {
            return dllNameCandidate;
        }

       
        private static string GetInstallationNativeBinaries()
        {
            // IntPtr.Size is 8 only in a 64-bit process, so bitness picks the folder.
            var nativeDirName = System.IntPtr.Size == 8 ? "x64" : "x86";
            
            return Path.Combine(NativeDll.GetInstallationDir(), "bin", nativeDirName);
        }
        
        private static string GetInstallationDir()
        {
            // If the key is absent, OpenCyviRelRootKey returns null and GetValue throws. A missing
            // InstallDir value yields null, which makes Path.Combine throw.
            using (var productKey = OpenCyviRelRootKey())
                return (string)productKey.GetValue("InstallDir");
        }

        /// <summary>
        /// Open registry key in the HKLM root containing M-Files data.
        /// </summary>
        /// <returns>Registry subkey instance or null.</returns>
        private static Microsoft.Win32.RegistryKey OpenCyviRelRootKey()
        {
            // The 64-bit view is forced so that a 32-bit process reads the same key as a 64-bit
            // one. Disposing the base key does not close the returned subkey, which the caller
            // disposes.
            using (var localMachineRoot =
                Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64))
            {
                var assembly_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                var fullRegistryPath = "SOFTWARE\\Motive\\M-Files\\" + assembly_version;
                return localMachineRoot.OpenSubKey(fullRegistryPath);
            }
        }

        /// <summary>
        /// A handle to the loaded library.
        /// </summary>
        private System.IntPtr LibraryHandle;

        /// <summary>
        /// If library has been sucessfully unloaded.
        /// </summary>
        private bool libraryFreed = false;
    }
}
