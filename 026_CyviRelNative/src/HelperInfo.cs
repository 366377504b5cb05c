/*
 * Wraps a CHelperInfo created per instance and forwards the version and
 * explicit-initialization-count queries to it; MarshalByRefObject lets other application domains
 * call it through a proxy.
 */
using System;

namespace CyviRel.Native
{
    internal class HelperInfo :
        MarshalByRefObject
    {
        /// <summary>
        /// Holds the shared loader, whose creation loads and initializes the native helpers.
        /// </summary>
        private static readonly NativeLoader NativeLoader = NativeLoader.CurrentLoader;

        public HelperInfo()
        {
            this.helperInfo = new MFNativeHelpers.CHelperInfo();
        }

        public Version GetVersion()
        {
            return this.helperInfo.GetVersion();
        }

        public uint GetExplicitInitializationCount()
        {
            return this.helperInfo.GetExplicitInitializationCount();
        }

        private MFNativeHelpers.CHelperInfo helperInfo;
    }
}
