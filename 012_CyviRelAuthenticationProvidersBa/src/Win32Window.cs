using System;
using System.Windows.Forms;

namespace CyviRel.AuthenticationProviders.Basic
{
    /// <summary>
    /// IWin32Window implementation.
    /// </summary>
    internal class Win32Window : IWin32Window
    {
        /// <summary>
        /// Creates new instance.
        /// </summary>
        /// <param name="handle">Window handle</param>
        public Win32Window(IntPtr handle)
        {
            // The handle is stored exactly as given; a zero handle is accepted without checking.
            this.Handle = handle;
        }

        /// <summary>
        /// Window Handle
        /// </summary>
        public IntPtr Handle { get; }
    }
}
