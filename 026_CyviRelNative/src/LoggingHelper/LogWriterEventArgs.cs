using System;

using CyviRel.Native;

namespace CyviRel.Native.LoggingHelper
{
    /// <summary>
    /// Arguments describing details of an event.
    /// </summary>
    public class LogWriterEventArgs
        : EventArgs
    {
        /// <summary>
        /// The native arguments are not copied; the event only signals that settings changed.
        /// </summary>
        internal LogWriterEventArgs( MFNativeHelpers.LogWriterEventArgs eventArgs )
        {
        }
    }
}
