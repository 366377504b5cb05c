/*
 * Provides an NLog logger that, on disposal or finalization, removes the rule and target that
 * share its name from its factory's configuration.
 */
using NLog;
using System;

namespace CyviRel.Common.Logging.Logw
{
    public class LogwLogger : Logger, IDisposable
    {
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                var configuration = Factory?.Configuration;
                if (configuration != null)
                {
                    configuration.RemoveRuleByName(Name); // Note! This does not reconfigure loggers
                    configuration.RemoveTarget(Name);
                }
                // Set even when no configuration is present, so a later Dispose or the finalizer
                // does nothing.
                disposedValue = true;
            }
        }

        ~LogwLogger()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
