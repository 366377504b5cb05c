/*
 * Loads the MFC runtime on Windows and initializes the native helper library through a lazily
 * created singleton, which the static NativeLoader fields of HelperInfo and LogWriter reference.
 * The static constructor sets up the Lazy before it loads MFC, and this works because the factory
 * reads Mfc only when CurrentLoader is first read. The finalizer uninitializes the helpers and
 * then frees the dependency DLLs.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

using CyviRel.Common.Definitions;

namespace CyviRel.Native
{
    internal class NativeLoader
        : CriticalFinalizerObject
    {
        /// <summary>
        /// Exceptions are swallowed here because an exception escaping a finalizer would end the
        /// process.
        /// </summary>
        ~NativeLoader()
        {
            try
            {
                UninitializeMFNativeHelpers();

                foreach(NativeDll dll in Dependencies)
                {
                    dll.Dispose();
                }
            }
            catch (Exception)
            { }
        }

        [DllImport("MFNativeHelpers.dll", EntryPoint = "MDllInitialize", CallingConvention = CallingConvention.StdCall)]
        private static extern int InitializeMFNativeHelpers();

        [DllImport("MFNativeHelpers.dll", EntryPoint = "MDllUninitialize", CallingConvention = CallingConvention.StdCall)]
        private static extern int UninitializeMFNativeHelpers();

        internal Version GetHelperVersion()
        {
            var helperInfo = new MFNativeHelpers.CHelperInfo();
            return helperInfo.GetVersion();
        }

        public static NativeLoader CurrentLoader
        {
            get
            {
                // In its default thread-safe mode, Lazy runs the constructor once, and if that
                // constructor throws, the same exception is rethrown on every later read.
                return LoaderSingleton.Value;
            }
        }

        static NativeLoader()
        {
            // Load the native DLLs and keep them loaded until we exit.
            LoaderSingleton = new System.Lazy<NativeLoader>( () =>
            {
                return new NativeLoader(
                    NativeLoader.Mfc);
            });

            Resolver = new AssemblyResolver();

            // The MFC runtime and the native exports exist on Windows only; elsewhere the managed
            // stand-in of the helpers needs neither.
            Mfc = Environment.OSVersion.Platform == PlatformID.Win32NT ? NativeDll.Load("mfc140u.dll") : null;
        }

        private NativeLoader(
            params NativeDll[] dependencies
        )
        {
            this.Dependencies = dependencies;

            // Runs before MDllInitialize; off Windows the export call is skipped and hr stays 0,
            // so CLoader.Load is the only setup that runs.
            MFNativeHelpers.CLoader.Load();

            int hr = Environment.OSVersion.Platform == PlatformID.Win32NT ? InitializeMFNativeHelpers() : 0;
            if (0 != hr)
            {
                throw new System.Runtime.InteropServices.COMException(
                    "Initializing MFNativeHelpers.dll failed",
                    hr
                );
            }
        }

        private NativeDll[] Dependencies { get; }

        private static readonly System.Lazy<NativeLoader> LoaderSingleton;

        private static readonly AssemblyResolver Resolver;

        private static readonly NativeDll Mfc;
    }
}
