using System;
using System.Runtime.CompilerServices;
using CyviRel.Extensibility.Applications;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
    /// <summary>
    /// Reads the server capability that decides whether StructureCache runs with failed-resolution
    /// caching.
    /// </summary>
    internal static class FailedResolutionKillSwitch
    {
        /// <summary>
        /// True when the vault connection capability descriptor explicitly
        /// requests the legacy (no-failed-cache) behavior.
        /// </summary>
        internal static bool LegacyBehaviorRequested(Func<IApplicationContext> getApplicationContext)
        {
            try
            {
                // Any exception, including a failure to load the provider assembly, is treated as
                // the capability being off.
                return ReadCapability(getApplicationContext.Invoke());
            }
            catch (Exception)
            {
                // Server-access resolution failure must never hard-fail resolution.
                return false;
            }
        }

        // Kept out of LegacyBehaviorRequested so a missing provider assembly
        // (TypeLoadException => FileNotFoundException) is caught there.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadCapability(IApplicationContext applicationContext)
        {
            if (applicationContext == null)
            {
                return false;
            }
            bool? cap = applicationContext.ServerAccess?.Capabilities?.ExternalObjectTypes?.CacheFailedReferenceResolutions;
            return cap.GetValueOrDefault();
        }
    }
}
