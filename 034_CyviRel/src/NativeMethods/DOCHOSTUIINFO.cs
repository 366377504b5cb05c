/*
 * Managed layout of the structure that the host fills in for IDocHostUIHandler.GetHostInfo. The
 * three numeric fields marshal as 32-bit unsigned values and the two strings as wide-character
 * pointers.
 */
using System.Runtime.InteropServices.ComTypes;

namespace NativeMethods
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public struct DOCHOSTUIINFO
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
        public uint cbSize; // Size of the DOCHOSTUIINFO Object
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
        public uint dwFlags;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
        public uint dwDoubleClick;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string pchHostCss;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string pchHostNS;
    }
}
